/*
 * An empty marker component, at most one per GameObject.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class WobblyBush : MonoBehaviour
{
}
