/*
 * Empty marker component; it holds no data, so only its presence on a GameObject can matter.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class VehicleAIDontCustomize : MonoBehaviour
{
}
