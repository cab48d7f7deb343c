/*
 * Gives PlayerVisibilityRenderer a distinct component type, at most one per GameObject, with no
 * added behaviour.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class JobMarker : PlayerVisibilityRenderer
{
}
