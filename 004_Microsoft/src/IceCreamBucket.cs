/*
 * Finds the ice cream scoops sitting in a bucket. It overlaps a sphere around detectorAnchor with
 * colliders on the DynamicObject layer, ignoring triggers, and returns each scoop found once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class IceCreamBucket : MonoBehaviour
{
    [SerializeField]
    private Transform detectorAnchor;
    [SerializeField]
    private float detectorRadius = 1f;

    public List<IceCreamScoop> GetIceCreamScoops()
    {
        List<IceCreamScoop> iceCreamScoops = new List<IceCreamScoop>();

        Collider[] cols = Physics.OverlapSphere(detectorAnchor.position, detectorRadius, LayerMask.GetMask("DynamicObject"), QueryTriggerInteraction.Ignore);
        for (int iIndex = 0; iIndex < cols.Length; iIndex++)
        {
            var col = cols[iIndex];

            // The scoop component may sit on the collider or a parent. The Contains check keeps a
            // scoop with several overlapping colliders from being listed more than once.
            IceCreamScoop iceCreamScoop = col.GetComponentElseParent<IceCreamScoop>();
            if (iceCreamScoop && !iceCreamScoops.Contains(iceCreamScoop))
            {
                iceCreamScoops.Add(iceCreamScoop);
            }
        }

        return iceCreamScoops;
    }

    /// <summary>
    /// Draws the detection sphere in the editor so the radius can be tuned against the bucket mesh.
    /// </summary>
    void OnDrawGizmosSelected()
    {
        if (detectorAnchor)
        {
            Gizmos.color = Color.green;
            Gizmos.DrawWireSphere(detectorAnchor.position, detectorRadius);
        }
    }
}
