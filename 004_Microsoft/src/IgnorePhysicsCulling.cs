/*
 * Empty marker component, at most one per GameObject, with no behaviour.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class IgnorePhysicsCulling : MonoBehaviour
{
}
