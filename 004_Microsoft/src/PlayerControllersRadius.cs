/*
 * Asks GameInstance for player controllers within a sphere around this object. It uses the
 * serialized radius unless a call passes its own.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerControllersRadius : MonoBehaviour
{
    [SerializeField]
    private float radius = 100.0f;

    public List<PlayerController> GetPlayerControllers(bool bLocalOnly, List<PlayerController> nonAlloc, float? overrideRadius = null)
    {
        // A null override falls back to the field, which is 100 by default; the nonAlloc list is
        // handed on to GameInstance.
        var r = overrideRadius ?? radius;
        return GameInstance.Instance.GetPlayerControllersWithinRadius(transform.position, r, bLocalOnly, nonAlloc);
    }

    public List<PlayerController> GetPlayerControllers(bool bLocalOnly, float? overrideRadius = null)
    {
        var r = overrideRadius ?? radius;
        return GameInstance.Instance.GetPlayerControllersWithinRadius(transform.position, r, bLocalOnly);
    }

    public bool HasControllers(bool bLocalOnly, float? overrideRadius = null)
    {
        var r = overrideRadius ?? radius;
        return GameInstance.Instance.HasPlayerControllersWithinRadius(transform.position, r, bLocalOnly);
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.red;
        // Draws the serialized radius only; per-call overrides are not shown.
        Gizmos.DrawWireSphere(transform.position, radius);
    }
}
