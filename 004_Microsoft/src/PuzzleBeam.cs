/*
 * Casts a light beam from the assigned start point, follows it across mirrors, draws it with the
 * LineRenderer, and tells mirrors and the beam end when they start or stop being hit. UpdateBeam
 * runs from FixedUpdate at most once every 0.1 seconds. It raycasts along the start's forward
 * axis, and each mirror hit aims the next ray along that mirror's forward axis. The mirrors hit
 * are compared with the previous pass, so Reflect(false) goes only to mirrors that dropped out.
 * The end gets OnBeamHitChanged only when the end that is hit changes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[DisallowMultipleComponent]
[ExecuteAlways]
[RequireComponent(typeof(LineRenderer))]
public class PuzzleBeam : MonoBehaviour
{
    const float UpdateInterval = 0.1f;
    const int MaxBounce = 10;
    const float MaxRayDistance = 100f;

    [SerializeField]
    private PuzzleBeamStart beamStart;

    /// <summary>
    /// Holds the start point plus one point per ray, so MaxBounce caps the line at 10 points.
    /// </summary>
    private Vector3[] positions = new Vector3[MaxBounce];

    private LineRenderer lineRenderer;

    private float time;

    private List<PuzzleMirrorReflector> previousReflectors = new List<PuzzleMirrorReflector>();
    private List<PuzzleMirrorReflector> currentReflectors = new List<PuzzleMirrorReflector>();

    private PuzzleBeamEnd previousEnd;

    private void Awake()
    {
        this.lineRenderer = this.GetComponent<LineRenderer>();

        if(this.lineRenderer)
        {
            this.lineRenderer.positionCount = 0;
        }
    }

    private void OnEnable()
    {
    }

    private void OnDisable()
    {
    }

    private void FixedUpdate()
    {
        // Compares against the time of the last update rather than counting frames.
        if(Time.time - time >= UpdateInterval)
        {
            time = Time.time;

            this.UpdateBeam();
        }
    }

    private void UpdateBeam()
    {
        if (this.lineRenderer == null || this.beamStart == null)
        {
            return;
        }

        int bounce = 0;

        Vector3 position = this.beamStart.transform.position;
        Vector3 direction = this.beamStart.transform.forward;

        PuzzleMirrorReflector hitMirrorReflector = null;
        PuzzleBeamEnd hitBeamEnd = null;

        this.positions[bounce++] = position;

        this.currentReflectors.Clear();

        // Continues only while the last ray hit a mirror. For example, a start, two mirrors and
        // then a wall give four points and a positionCount of 4.
        do
        {
            if (hitMirrorReflector)
            {
                direction = hitMirrorReflector.transform.forward;
            }

            hitMirrorReflector = null;

            // The int.MaxValue mask covers layers 0 to 30, and trigger colliders are ignored.
            if (Physics.Raycast(position, direction, out RaycastHit raycastHit, MaxRayDistance, int.MaxValue, QueryTriggerInteraction.Ignore))
            {
                position = raycastHit.point;
                hitMirrorReflector = raycastHit.collider.GetComponent<PuzzleMirrorReflector>();
                
                // A hit on anything other than a mirror adds a null entry, which both loops below
                // skip.
                this.currentReflectors.Add(hitMirrorReflector);

                if (!hitMirrorReflector)
                {
                    hitBeamEnd = raycastHit.collider.GetComponent<PuzzleBeamEnd>();
                }
            }
            else
            {
                // On a miss the line is extended 100 units, and the loop ends because no mirror
                // was hit.
                position += (direction * MaxRayDistance);
            }

            this.positions[bounce++] = position;
        }
        while (bounce < MaxBounce && (hitMirrorReflector && !hitBeamEnd));

        this.lineRenderer.positionCount = bounce;

        this.lineRenderer.SetPositions(this.positions);

        foreach(PuzzleMirrorReflector puzzleMirrorReflector in this.currentReflectors)
        {
            if(puzzleMirrorReflector)
            {
                puzzleMirrorReflector.Reflect(true);
            }
        }

        foreach (PuzzleMirrorReflector puzzleMirrorReflector in this.previousReflectors)
        {
            if (!this.currentReflectors.Contains(puzzleMirrorReflector) && puzzleMirrorReflector)
            {
                puzzleMirrorReflector.Reflect(false);
            }
        }

        this.previousReflectors.Clear();
        this.previousReflectors.AddRange(currentReflectors);

        // Ends are notified only on a change, so keeping the beam on one end does not resend true.
        if (this.previousEnd != hitBeamEnd)
        {
            if (this.previousEnd)
            {
                this.previousEnd.OnBeamHitChanged(false);
            }

            if(hitBeamEnd)
            {
                hitBeamEnd.OnBeamHitChanged(true);
            }
        }

        this.previousEnd = hitBeamEnd;
    }
}
