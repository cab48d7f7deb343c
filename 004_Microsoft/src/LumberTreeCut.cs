/*
 * Empty marker component; at most one may sit on a GameObject.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class LumberTreeCut : MonoBehaviour
{
}
