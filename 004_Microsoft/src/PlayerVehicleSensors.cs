/*
 * Casts rays from sensor transforms on a vehicle to detect obstacles ahead, behind and at its
 * corners. The front check can run as a batch: CheckSensors_Start schedules six raycast commands
 * as a job, and CheckSensors_Finish must later complete it, keep the nearest hit outside the
 * vehicle and dispose the native arrays. HasSomethingInFront does a similar front check
 * synchronously, and the rear and corner checks are synchronous only. Gizmos draw the rays, red
 * where a check found something, in edit mode as well as in play mode.
 */
using System;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Jobs;

[DisallowMultipleComponent]
[ExecuteInEditMode]
[ExecuteAlways]
public class PlayerVehicleSensors : MonoBehaviour
{
    private const float SensorForwardLength = 20f;
    private const float SensorCornerLength = 8f;
    /// <summary>
    /// Fraction of the right vector that tilts corner rays: forward (0,0,1) minus 0.3 × right
    /// (1,0,0) gives (-0.3,0,1), about 16.7 degrees off axis once normalized.
    /// </summary>
    private const float SensorCorner = 0.3f;
    /// <summary>
    /// Sets the offset of the synchronous cross line: 20 × 0.02 = 0.4 units ahead of the left and
    /// right front sensors.
    /// </summary>
    private const float SensorProtect = 0.02f;

    /// <summary>
    /// Shared by all instances; Layermask serves only the corner checks, and Layermask_Forward
    /// serves the front and rear rays.
    /// </summary>
    private static int Layermask;
    private static int Layermask_Forward;

    [Header("Sensors")] 
    [SerializeField] private Transform forwardCenterSensor;
    
    /// <summary>
    /// The batch and HasSomethingInFront need the center, left and right front sensors; every other
    /// check skips when its own sensors are unassigned.
    /// </summary>
    [SerializeField] private Transform forwardLeftSensor;
    [SerializeField] private Transform forwardRightSensor;
    
    [SerializeField] private Transform forwardLeftCornerSensor;
    [SerializeField] private Transform forwardRightCornerSensor;
    
    [SerializeField] private Transform backCenterSensor;
    [SerializeField] private Transform backLeftSensor;
    [SerializeField] private Transform backRightSensor;
    
    [SerializeField] private Transform backLeftCornerSensor;
    [SerializeField] private Transform backRightCornerSensor;

    /// <summary>
    /// True from CheckSensors_Start until CheckSensors_Finish; meanwhile the job handle and both
    /// native arrays are live and must be completed and disposed once.
    /// </summary>
    private bool bCheckingSensors;
    private JobHandle sensorsJobHandle;
    /// <summary>
    /// Same indexes as commands: 0 is the cross ray, 1 to 3 the center, left and right straight
    /// rays, and 4 and 5 the left and right corner rays.
    /// </summary>
    private NativeArray<RaycastHit> results;
    private NativeArray<RaycastCommand> commands;

    /// <summary>
    /// Cached results of the last finished batch, returned when Finish is called with no batch
    /// pending.
    /// </summary>
    private bool bHasSomethingFront;
    private bool bHasSomethingFrontCornerLeft;
    private bool bHasSomethingFrontCornerRight;
    private float frontDistance = float.MaxValue;
    private Collider frontHitObject;
    private Vector3 frontHitPoint = Vector3.zero;

    private void Awake()
    {
        // A zero mask counts as not yet computed, so the lookup repeats in later Awake calls until
        // it yields a nonzero mask.
        if (Layermask == 0)
        {
            Layermask = LayerMask.GetMask(new[]
            {
                "Vehicle", "World", "WorldLarge", "Building", "Default",
            });
        }

        if (Layermask_Forward == 0)
        {
            Layermask_Forward = LayerMask.GetMask(new[]
            {
                "Vehicle", "World", "WorldLarge", "Building", "Default"
            });
        }
    }

    private void OnDestroy()
    {
        // The arrays exist only while a batch is pending, and the job must finish first because it
        // may still be writing into results.
        if (bCheckingSensors)
        {
            sensorsJobHandle.Complete();
            
            results.Dispose();
            commands.Dispose();
        }
    }

    public void CheckSensors_Start()
    {
        // Prevents a second start from overwriting the pending handle and arrays.
        if (bCheckingSensors)
            return;

        if (!forwardLeftSensor || !forwardRightSensor || !forwardCenterSensor)
            return;
        
        bCheckingSensors = true;
        
        results = new NativeArray<RaycastHit>(6, Allocator.TempJob);
        commands = new NativeArray<RaycastCommand>(6, Allocator.TempJob);

        try
        {
            Vector3 leftPos = forwardLeftSensor.transform.position;
            Vector3 rightPos = forwardRightSensor.transform.position;
            Vector3 centerPos = forwardCenterSensor.transform.position;
            Vector3 forward = transform.forward;
            
            // The cross ray spans exactly the gap from the left sensor to the right one, so it
            // reports things lying across the front; its hit distance is measured from the left
            // sensor.
            Vector3 rayDirection = rightPos - leftPos;

            commands[0] = new RaycastCommand(
                leftPos, 
                rayDirection.normalized,
                rayDirection.magnitude,
                Layermask_Forward);
            commands[1] = new RaycastCommand(
                centerPos, 
                forward,
                SensorForwardLength, 
                Layermask_Forward);
            commands[2] = new RaycastCommand(
                leftPos, 
                forward,
                SensorForwardLength, 
                Layermask_Forward);
            commands[3] = new RaycastCommand(
                rightPos, 
                forward,
                SensorForwardLength, 
                Layermask_Forward);

            // Corner rays start at the left and right front sensors and tilt outward: (-0.3,0,1)
            // and (0.3,0,1) for forward (0,0,1), normalized and cast 8 units.
            Vector3 dir2 = transform.right * SensorCorner;
            rayDirection = forward - dir2;
            commands[4] = new RaycastCommand(
                leftPos, 
                rayDirection.normalized,
                SensorCornerLength, 
                Layermask_Forward);
            rayDirection = forward + dir2;
            commands[5] = new RaycastCommand(
                rightPos, 
                rayDirection.normalized,
                SensorCornerLength, 
                Layermask_Forward);
            
            sensorsJobHandle = RaycastCommand.ScheduleBatch(commands, results, 1);
        }
        catch (Exception e)
        {
            // After an exception bCheckingSensors stays true, so the next Finish or OnDestroy
            // still disposes the arrays.
            Debug.LogError(e.ToString(), gameObject);
        }
    }

    /// <summary>
    /// Completes a pending batch and derives the front results from it, or returns the cached ones;
    /// the out parameters shadow the fields, hence the this. prefix.
    /// </summary>
    public void CheckSensors_Finish(out bool bHasSomethingFront, out bool bHasSomethingFrontCornerLeft, out bool bHasSomethingFrontCornerRight, 
        out float frontDistance, out Collider frontHitObject, out Vector3 frontHitPoint)
    {
        if (bCheckingSensors)
        {
            sensorsJobHandle.Complete();
            bCheckingSensors = false;
            
            // Reset first so a batch without valid hits reports float.MaxValue, null and zero
            // rather than stale values.
            this.frontDistance = float.MaxValue;
            this.frontHitObject = null;
            this.frontHitPoint = Vector3.zero;

            // The cross hit is taken first, and straight rays replace it only when strictly
            // closer, so a cross hit at 1.2 beats a center hit at 5.
            if (results[0].collider)
            {
                if (!results[0].collider.transform.IsChildOf(transform))
                {
                    this.frontDistance = results[0].distance;
                    this.frontHitObject = results[0].collider;
                    this.frontHitPoint = results[0].point;
                }
            }
            
            // A hit on this vehicle's own hierarchy is skipped without changing the nearest hit so
            // far.
            for (int i = 1; i < 4; i++)
            {
                if (!results[i].collider) 
                    continue;

                if (results[i].distance >= this.frontDistance)
                    continue;
                
                if (results[i].collider.transform.IsChildOf(transform))
                    continue;
                
                this.frontDistance = results[i].distance;
                this.frontHitObject = results[i].collider;
                this.frontHitPoint = results[i].point;
            }

            // The Collider-to-bool test makes the front flag true only if one of rays 0 to 3 kept
            // a hit; the corner flags come from rays 4 and 5 alone.
            bHasSomethingFront = this.bHasSomethingFront = this.frontHitObject;
            bHasSomethingFrontCornerLeft = this.bHasSomethingFrontCornerLeft = results[4].collider && !results[4].collider.transform.IsChildOf(transform);
            bHasSomethingFrontCornerRight = this.bHasSomethingFrontCornerRight = results[5].collider && !results[5].collider.transform.IsChildOf(transform);

            frontDistance = this.frontDistance;
            frontHitObject = this.frontHitObject;
            frontHitPoint = this.frontHitPoint;
            
            // The hits were already read and the flag cleared, so OnDestroy won't dispose these
            // arrays a second time.
            results.Dispose();
            commands.Dispose();
        }
        else
        {
            bHasSomethingFront = this.bHasSomethingFront;
            bHasSomethingFrontCornerLeft = this.bHasSomethingFrontCornerLeft;
            bHasSomethingFrontCornerRight = this.bHasSomethingFrontCornerRight;

            frontDistance = this.frontDistance;
            frontHitObject = this.frontHitObject;
            frontHitPoint = this.frontHitPoint;
        }
    }

    /// <summary>
    /// Synchronous front check that returns true if the cross line or any of three straight rays
    /// hit, with the nearest hit in the out values; triggers are ignored and, unlike Finish, the
    /// vehicle's own colliders are not filtered out.
    /// </summary>
    public bool HasSomethingInFront(out float distance, out Collider hitObject, out Vector3 hitPoint)
    {
        bool bResult = false;
        distance = float.MaxValue;
        hitObject = null;
        hitPoint = Vector3.zero;
        
        if (forwardCenterSensor && forwardLeftSensor && forwardRightSensor)
        {
            Vector3 forward = transform.forward;
            RaycastHit hit;
            bool bHit = false;
            
            Vector3 start = forwardLeftSensor.transform.position + forward * SensorForwardLength * SensorProtect;
            Vector3 end = forwardRightSensor.transform.position + forward * SensorForwardLength * SensorProtect;
            // bHit holds this cast's result and bResult ORs it in, so any hit makes the method
            // return true.
            bResult |= bHit = Physics.Linecast(start, end, out hit, Layermask_Forward, QueryTriggerInteraction.Ignore);

            if (bHit)
            {
                // A cross hit reports distance 0, and later rays need a strictly smaller distance,
                // so a cross hit is never replaced.
                distance = 0.0f;
                hitObject = hit.collider;
                hitPoint = hit.point;
            }
            
            bResult |= bHit =Physics.Raycast(forwardCenterSensor.transform.position, forward, out hit, SensorForwardLength, Layermask_Forward, QueryTriggerInteraction.Ignore);
            
            if(bHit && hit.distance < distance)
            {
                distance = hit.distance;
                hitObject = hit.collider;
                hitPoint = hit.point;
            }
            
            bResult |= bHit = Physics.Raycast(forwardLeftSensor.transform.position, forward, out hit, SensorForwardLength, Layermask_Forward, QueryTriggerInteraction.Ignore);
            
            if(bHit && hit.distance < distance)
            {
                distance = hit.distance;
                hitObject = hit.collider;
                hitPoint = hit.point;
            }
            
            bResult |= bHit = Physics.Raycast(forwardRightSensor.transform.position, forward, out hit, SensorForwardLength, Layermask_Forward, QueryTriggerInteraction.Ignore);

            if (bHit && hit.distance < distance)
            {
                distance = hit.distance;
                hitObject = hit.collider;
                hitPoint = hit.point;
            }
        }

        return bResult;
    }

    /// <summary>
    /// Casts three backward rays and returns true with the nearest distance among hits outside this
    /// vehicle, or float.MaxValue if there are none. The variable named forward holds the backward
    /// direction.
    /// </summary>
    public bool HasSomethingBehind(out float distance)
    {
        bool bResult = false;
        distance = float.MaxValue;
        
        if (backCenterSensor && backLeftSensor && backRightSensor)
        {
            Vector3 forward = -transform.forward;
            RaycastHit hit;
            
            bool bHit = false;
            // The && reads hit.collider only after a hit, and a hit on the vehicle itself counts
            // as no hit.
            bResult |= bHit = Physics.Raycast(backCenterSensor.transform.position, forward, out hit, SensorForwardLength, Layermask_Forward, QueryTriggerInteraction.Ignore)
                              && !hit.collider.transform.IsChildOf(transform);

            if (bHit && hit.distance < distance)
                distance = hit.distance;
            
            bResult |= bHit = Physics.Raycast(backLeftSensor.transform.position, forward, out hit, SensorForwardLength, Layermask_Forward, QueryTriggerInteraction.Ignore)
                        && !hit.collider.transform.IsChildOf(transform);
            
            if (bHit && hit.distance < distance)
                distance = hit.distance;
            
            bResult |= bHit = Physics.Raycast(backRightSensor.transform.position, forward, out hit, SensorForwardLength, Layermask_Forward, QueryTriggerInteraction.Ignore)
                              && !hit.collider.transform.IsChildOf(transform);
            
            if (bHit && hit.distance < distance)
                distance = hit.distance;
        }
        
        return bResult;
    }
    
    /// <summary>
    /// Casts one 8-unit ray along -forward + 0.3 × right using Layermask. A miss or a hit on the
    /// vehicle's own colliders returns false with distance 0, so callers should test the return
    /// value, not the distance. The other corner checks follow the same scheme.
    /// </summary>
    public bool HasSomethingBehindLeftCorner(out float distance)
    {
        if (backLeftCornerSensor)
        {
            Vector3 dir = transform.right * SensorCorner;
            Vector3 rayDirection = -transform.forward + dir;
            
            if (Physics.Raycast(backLeftCornerSensor.transform.position, rayDirection.normalized, out RaycastHit hit, 
                SensorCornerLength, Layermask, QueryTriggerInteraction.Ignore) && !hit.collider.transform.IsChildOf(transform))
            {
                distance = hit.distance;
                return true;
            }
        }
        
        distance = 0.0f;
        return false;
    }
    
    public bool HasSomethingBehindRightCorner(out float distance)
    {
        if (backRightCornerSensor)
        {
            Vector3 dir = transform.right * SensorCorner;
            Vector3 rayDirection = -transform.forward - dir;
            
            if (Physics.Raycast(backRightCornerSensor.transform.position, rayDirection.normalized, out RaycastHit hit, 
                SensorCornerLength, Layermask, QueryTriggerInteraction.Ignore) && !hit.collider.transform.IsChildOf(transform))
            {
                distance = hit.distance;
                return true;
            }
        }
        
        distance = 0.0f;
        return false;
    }
    
    /// <summary>
    /// Starts at the front-left corner sensor, while the batched left corner ray starts at the
    /// front-left sensor.
    /// </summary>
    public bool HasSomethingInFrontLeftCorner(out float distance)
    {
        if (forwardLeftCornerSensor)
        {
            Vector3 dir = transform.right * SensorCorner;
            Vector3 rayDirection = transform.forward - dir;
            
            if (Physics.Raycast(forwardLeftCornerSensor.transform.position, rayDirection.normalized, out RaycastHit hit,
                SensorCornerLength, Layermask, QueryTriggerInteraction.Ignore) && !hit.collider.transform.IsChildOf(transform))
            {
                distance = hit.distance;
                return true;
            }
        }
        
        distance = 0.0f;
        return false;
    }

    public bool HasSomethingInFrontRightCorner(out float distance)
    {
        if (forwardRightCornerSensor)
        {
            Vector3 dir = transform.right * SensorCorner;
            Vector3 rayDirection = transform.forward + dir;

            if (Physics.Raycast(forwardRightCornerSensor.transform.position, rayDirection.normalized, out RaycastHit hit,
                    SensorCornerLength, Layermask, QueryTriggerInteraction.Ignore) && !hit.collider.transform.IsChildOf(transform))
            {
                distance = hit.distance;
                return true;
            }
        }
        
        distance = 0.0f;
        return false;
    }

    private void OnDrawGizmos()
    {
        // In edit mode a batch starts here and GizmoForward finishes it at once. In play mode
        // GizmoForward's Finish consumes any batch that gameplay code has pending, which leaves
        // that code the cached values.
        if (!Application.isPlaying)
            CheckSensors_Start();

        GizmoForward();
        GizmoBackward();
    }

    private void GizmoForward()
    {
        Vector3 forward = transform.forward;
        
        CheckSensors_Finish(out bool bHasSomethingFront, out bool bHasSomethingFrontCornerLeft, out bool bHasSomethingFrontCornerRight, out _, out _, out _);
        
        Gizmos.color = bHasSomethingFront ? Color.red : Color.yellow;
        
        if (forwardCenterSensor)
            Gizmos.DrawLine(forwardCenterSensor.transform.position, forwardCenterSensor.transform.position + forward * SensorForwardLength);

        if (forwardLeftSensor)
            Gizmos.DrawLine(forwardLeftSensor.transform.position, forwardLeftSensor.transform.position + forward * SensorForwardLength);
            
        if (forwardRightSensor)
            Gizmos.DrawLine(forwardRightSensor.transform.position, forwardRightSensor.transform.position + forward * SensorForwardLength);

        if (forwardLeftSensor && forwardRightSensor)
        {
            // Drawn at HasSomethingInFront's offset, not along the batched cross ray that joins
            // the sensors directly.
            Vector3 start = forwardLeftSensor.transform.position + forward * SensorForwardLength * SensorProtect;
            Vector3 end = forwardRightSensor.transform.position + forward * SensorForwardLength * SensorProtect;
            Gizmos.DrawLine(start, end);
        }

        Vector3 dir = transform.right * SensorCorner;

        if (forwardLeftCornerSensor)
        {
            Gizmos.color = bHasSomethingFrontCornerLeft ? Color.red : Color.yellow;
            // The direction is not normalized, so the line is about 1.044 × 8 ≈ 8.35 units, a
            // little past the cast length; its colour comes from the batched ray that starts at
            // the front-left sensor.
            Gizmos.DrawLine(forwardLeftCornerSensor.transform.position, forwardLeftCornerSensor.transform.position + (forward - dir) * SensorCornerLength);
        }

        if (forwardRightCornerSensor)
        {
            Gizmos.color = bHasSomethingFrontCornerRight ? Color.red : Color.yellow;
            Gizmos.DrawLine(forwardRightCornerSensor.transform.position, forwardRightCornerSensor.transform.position + (forward + dir) * SensorCornerLength);
        }
    }

    private void GizmoBackward()
    {
        Vector3 forward = -transform.forward;
        
        // The rear colours run fresh synchronous raycasts on each gizmo draw.
        Gizmos.color = HasSomethingBehind(out _) ? Color.red : Color.yellow;
        
        if (backCenterSensor)
            Gizmos.DrawLine(backCenterSensor.transform.position, backCenterSensor.transform.position + forward * SensorForwardLength);

        if (backLeftSensor)
            Gizmos.DrawLine(backLeftSensor.transform.position, backLeftSensor.transform.position + forward * SensorForwardLength);
            
        if (backRightSensor)
            Gizmos.DrawLine(backRightSensor.transform.position, backRightSensor.transform.position + forward * SensorForwardLength);

        Vector3 dir = transform.right * SensorCorner; 
        
        if (backLeftCornerSensor)
        {
            Gizmos.color = HasSomethingBehindLeftCorner(out _) ? Color.red : Color.yellow;
            // forward already points backward here, so forward + dir matches the direction used by
            // HasSomethingBehindLeftCorner.
            Gizmos.DrawLine(backLeftCornerSensor.transform.position, backLeftCornerSensor.transform.position + (forward + dir) * SensorCornerLength);
        }

        if (backRightCornerSensor)
        {
            Gizmos.color = HasSomethingBehindRightCorner(out _) ? Color.red : Color.yellow;
            Gizmos.DrawLine(backRightCornerSensor.transform.position, backRightCornerSensor.transform.position + (forward - dir) * SensorCornerLength);
        }
    }
}
