/*
 * Measures how far a world position is along a path of ordered child points, as a fraction from 0
 * to 1. Awake caches the point positions, the unit direction to each next point and the running
 * path lengths. GetPercentageThroughLine finds the matching segment with GetClosestPointIndex and
 * adds the distance from that segment's start. The point parent needs at least two children.
 */
using ModWobblyLife;
using UnityEngine;

[UnitySingleton(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.ExistsInScene, UnitySingletonAttribute.Type.CreateOnNewGameObject }, true, "", false, true)]
public class WobbleRunPositionLineSystem : UnitySingleton<WobbleRunPositionLineSystem>
{
    [SerializeField]
    private Transform pointParent;

    private Vector3[] points;

    private Vector3[] toNextPointNorm;
    // Entry i is the path length from the first point to point i+1; points at x 0, 10 and 30 give
    // [10, 30] and a total of 30.
    private float[] distanceTotalTravelled;
    private float totalDistance;

    protected override void Awake()
    {
        base.Awake();

        int index = 0;
        points = new Vector3[pointParent.childCount];

        foreach (Transform child in pointParent)
        {
            points[index++] = child.position;
        }

        totalDistance = 0;

        toNextPointNorm = new Vector3[pointParent.childCount - 1];
        distanceTotalTravelled = new float[pointParent.childCount - 1];

        for (int i = 0; i < points.Length - 1; i++)
        {
            totalDistance += Vector3.Distance(points[i], points[i + 1]);
            toNextPointNorm[i] = (points[i + 1] - points[i]).normalized;
            distanceTotalTravelled[i] = totalDistance;
        }
    }

    public float GetPercentageThroughLine(Vector3 worldPosition)
    {
        int closestPointIndex = GetClosestPointIndex(points, worldPosition);

        float distanceTravelled = 0;

        // Ends with the path length up to the closest point, plus the distance from it when the
        // position lies within 60 degrees of the segment; at x 15 this gives 10 + 5, so 0.5.
        for (int i = 0; i <= closestPointIndex; i++)
        {
            if (i != closestPointIndex)
            {
                distanceTravelled = distanceTotalTravelled[i];
            }
            else
            {
                Vector3 toPlayer = worldPosition - points[i];

                if (Vector3.Dot(toPlayer.normalized, toNextPointNorm[i]) >= 0.5f)
                {
                    distanceTravelled += toPlayer.magnitude;
                }
            }
        }

        return Mathf.Clamp01(distanceTravelled / totalDistance);
    }

    private int GetClosestPointIndex(Vector3[] points, Vector3 position)
    {
        float distance = float.MaxValue;
        int index = 0;

        // The last point is never a candidate. A point counts only when the position lies within
        // about 37 degrees ahead along its segment, except the first point, which is always
        // allowed.
        for (int i = 0; i < points.Length - 1; i++)
        {
            Vector3 toPlayer = position - points[i];
            float sqrDistance = toPlayer.sqrMagnitude;

            if (distance > sqrDistance)
            {
                if (Vector3.Dot(toNextPointNorm[i], toPlayer.normalized) >= 0.8f || i == 0)
                {
                    distance = sqrDistance;
                    index = i;
                }
            }
        }

        return index;
    }

    void OnDrawGizmos()
    {
        if (pointParent)
        {
            Gizmos.color = Color.green;

            Transform lastTransform = null;
            foreach (Transform transform in pointParent)
            {
                Gizmos.DrawSphere(transform.position, 0.5f);

                if (lastTransform)
                {
                    Gizmos.DrawLine(lastTransform.position, transform.position);
                }
                lastTransform = transform;
            }
        }
    }
}
