/*
 * Moves a room emitter's sound along a polyline formed by the children of splineParent, following
 * the point nearest the gameplay cameras inside the trigger. While any camera is inside, a
 * coroutine caches the child positions. Every 0.1 s it takes the centre of the bounds around those
 * cameras and projects that centre onto the polyline. Each frame the sound position eases toward
 * that target and is written to the base class's instance, if it is valid.
 */
using System.Collections;
using System.Linq;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

public class WobblySoundEmitterSpline : WobblySoundEmitterRoom
{
    [SerializeField] private Transform splineParent;

    private Coroutine splineUpdateCoroutine;

    private Vector3 newSplinePosition;
    private Vector3 lastSplinePosition;

    protected override void OnFirstCameraEnter(GameplayCamera gameplayCamera)
    {
        base.OnFirstCameraEnter(gameplayCamera);

        if (splineUpdateCoroutine == null)
            splineUpdateCoroutine = StartCoroutine(SplineUpdate());
    }

    protected override void OnLastCameraExit(GameplayCamera gameplayCamera)
    {
        base.OnLastCameraExit(gameplayCamera);

        if (splineUpdateCoroutine != null)
        {
            StopCoroutine(splineUpdateCoroutine);
            splineUpdateCoroutine = null;
        }
    }

    private IEnumerator SplineUpdate()
    {
        // Points are read once per coroutine start, so moving the children while it runs has no
        // effect until the cameras leave and re-enter.
        Vector3[] cachedPoints = new Vector3[splineParent.childCount];
        for (int i = 0; i < cachedPoints.Length; i++)
            cachedPoints[i] = splineParent.GetChild(i).position;

        float time = Time.time;
        bool bInit = false;

        while (true)
        {
            yield return null;

            // The first pass runs immediately, so the sound gets a target without waiting 0.1 s.
            if (Time.time - time >= 0.1f || !bInit)
            {
                time = Time.time;
                
                var cameras = GetGameplayCameras();
                if (cameras != null && cameras.Count > 0)
                {
                    GameplayCamera playerCamera = cameras.First();
                    if (playerCamera)
                    {
                        // The bounds start as a point at the first camera; for cameras at (0,0,0)
                        // and (10,0,4), the centre is (5,0,2).
                        Bounds b = new Bounds(playerCamera.transform.position, Vector3.zero);
                        foreach (GameplayCamera gc in cameras)
                        {
                            if (gc)
                            {
                                b.Encapsulate(gc.transform.position);
                            }
                        }

                        Vector3 pos = b.center;
                        
                        newSplinePosition = GetPointOnSpline(pos, cachedPoints);
                    }
                }
            }

            if (bInit)
            {
                // Exponential easing: at 60 fps the factor is 10/60, so each frame closes about a
                // sixth of the remaining gap.
                lastSplinePosition = Vector3.Lerp(lastSplinePosition, newSplinePosition, Time.deltaTime * 10);
            }
            else
            {
                bInit = true;
                // The first frame snaps to the target instead of easing in from the origin.
                lastSplinePosition = newSplinePosition;
            }
            
            EventInstance newInstance = GetEventInstance();
            if (newInstance.isValid())
                newInstance.set3DAttributes(RuntimeUtils.To3DAttributes(lastSplinePosition));
        }
    }
    
    /// <summary>
    /// Needs at least two points. Projects onto the two segments around the nearest vertex, or onto
    /// the single segment at either end, and keeps whichever projection lies closer to position.
    /// </summary>
    public Vector3 GetPointOnSpline(Vector3 position, Vector3[] points)
    {
        int closestPoint = GetClosestPoint(position, points);

        if (closestPoint == 0)
        {
            return GetSplineSegment(points[0], points[1], position);
        }

        if (closestPoint == points.Length - 1)
        {
            return GetSplineSegment(points[^2], points[^1], position);
        }

        var P0 = GetSplineSegment(points[closestPoint - 1], points[closestPoint], position);
        var P1 = GetSplineSegment(points[closestPoint + 1], points[closestPoint], position);

        if ((position - P0).sqrMagnitude < (position - P1).sqrMagnitude)
            return P0;

        return P1;
    }

    /// <summary>
    /// Projects pos onto the segment from p1 to p2 and clamps it to the ends. With p1 (0,0,0), p2
    /// (10,0,0) and pos (4,3,0), t is 4 and the result is (4,0,0). For pos (12,1,0), t is 12 and
    /// 144 &gt; 100, so the result is p2.
    /// </summary>
    public Vector3 GetSplineSegment(Vector3 p1, Vector3 p2, Vector3 pos)
    {
        Vector3 ab = pos - p1;
        Vector3 ap = p2 - p1;
        
        var nAb = ap.normalized;
        
        float t = Vector3.Dot(nAb, ab);
        
        if (t < 0.0)
            return p1;

        if (t * t > (p2 - p1).sqrMagnitude)
            return p2;
        
        return p1 + nAb * t;
    }

    private int GetClosestPoint(Vector3 position, Vector3[] points)
    {
        // The strict comparison keeps the lowest index on ties; an empty array yields -1.
        float d = float.MaxValue;
        int selected = -1;
        for (int i = 0; i < points.Length; i++)
        {
            var dTemp = (position - points[i]).sqrMagnitude;
            if (dTemp < d)
            {
                d = dTemp;
                selected = i;
            }
        }

        return selected;
    }

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        if (splineParent && splineParent.childCount > 1)
        {
            Gizmos.color = Color.magenta;

            for (int i = 0; i < splineParent.childCount - 1; i++)
            {
                Gizmos.DrawLine(splineParent.GetChild(i).position, splineParent.GetChild(i + 1).position);
            }
        }
        
        if (splineUpdateCoroutine != null)
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawSphere(lastSplinePosition, 1f);
        }
    }
}
