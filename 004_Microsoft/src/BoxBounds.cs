/*
 * Keeps a box in this object's local space and turns it into world-space overlap queries and
 * sample points. Every query adds the transform's position and, when bUseRotation is set, its
 * rotation. The point getters never apply the transform's scale. Reset restores a unit box at the
 * origin, and SetBounds or SetUsingRotation change what later calls use.
 */
using UnityEngine;

public class BoxBounds : MonoBehaviour
{
    [SerializeField]
    private Bounds bounds = new Bounds(Vector3.zero, Vector3.one);

    [SerializeField]
    [Header("As Bounds is based upon unrotated Bounds this doesn't work well")]
    private bool bUseRotation = true;

    private void Reset()
    {
        bounds.center = Vector3.zero;
        bounds.size = Vector3.one;
    }

    public Bounds GetBounds()
    {
        return bounds;
    }

    public Collider[] Overlaps(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        Quaternion rotation;
        if (bUseRotation)
        {
            rotation = transform.rotation;
        }
        else
        {
            rotation = Quaternion.identity;
        }
        // TransformPoint applies position, rotation and scale to the center even when bUseRotation
        // is off, while the half-extents are passed unscaled.
        return Physics.OverlapBox(transform.TransformPoint(bounds.center), bounds.extents, rotation, layerMask, queryTriggerInteraction);
    }

    public void SetBounds(Bounds bounds)
    {
        this.bounds = bounds;
    }

    public Vector3 GetMinPointInside()
    {
        Vector3 extents = bounds.extents;
        // Example: extents (0.5,0.5,0.5), center (0,1,0), position (10,0,0) and no rotation give
        // (9.5,0.5,-0.5).
        var directionToMinPoint = new Vector3(-extents.x, -extents.y, -extents.z);
        if (bUseRotation)
        {
            return transform.position + transform.rotation * (bounds.center + directionToMinPoint);
        }
        else
        {
            return transform.position + (bounds.center + directionToMinPoint);
        }

    }

    public Vector3 GetMaxPointInside()
    {
        Vector3 extents = bounds.extents;
        var directionToMaxPoint = new Vector3(extents.x, extents.y, extents.z);
        if (bUseRotation)
        {
            return transform.position + transform.rotation * (bounds.center + directionToMaxPoint);
        }
        else
        {
            return transform.position + (bounds.center + directionToMaxPoint);
        }
    }

    public Vector3 GetRandomPointInside()
    {
        Vector3 extents = bounds.extents;
        // Each axis is drawn separately between minus and plus its half-extent, so the point is
        // uniform over the unrotated box.
        var randomDirection = new Vector3(Random.Range(-extents.x, extents.x), Random.Range(-extents.y, extents.y), Random.Range(-extents.z, extents.z));
        if (bUseRotation)
        {
            return transform.position + transform.rotation * (bounds.center + randomDirection);
        }
        else
        {
            return transform.position + (bounds.center + randomDirection);
        }
    }

    public bool IsUsingRotation()
    {
        return bUseRotation;
    }

    public void SetUsingRotation(bool bUseRotation)
    {
        this.bUseRotation = bUseRotation;
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.yellow;
    }
}
