/*
 * Works out how hidden an object is from the gameplay cameras by raycasting in a Unity job and
 * publishes the result through onOcclusionUpdated. OcclusionManager calls CalculateOcclusion on
 * the component, which alternates between StartJob and CompleteJob. StartJob casts two rays per
 * camera between the camera and the object's transform, against the Building, World and WorldLarge
 * layers. CompleteJob reads the hits for each camera, combines them with the tunnel state of the
 * camera and of the object's TunnelComponent, and keeps one OcclusionType for the closest or least
 * hidden camera. The native arrays are kept between jobs and are only reallocated when the camera
 * count changes.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

[DisallowMultipleComponent]
public class OcclusionComponent : MonoBehaviour
{
    /// <summary>
    /// Raised after each completed job with the combined result, even when it has not changed. It
    /// is not raised when the camera count changed between scheduling and completion.
    /// </summary>
    public Action<OcclusionType> onOcclusionUpdated;

    /// <summary>
    /// When set, rays start and end at this transform instead of the component's own.
    /// </summary>
    [SerializeField] private Transform overrideTransform;

    private OcclusionType occlusionType = OcclusionType.None;

    /// <summary>
    /// Shared by all instances and looked up on the first Awake; zero means it has not been looked
    /// up yet.
    /// </summary>
    private static int layerMask;

    /// <summary>
    /// Hides Component.transform inside this class; Awake sets it and StartJob uses it as the
    /// object end of every ray.
    /// </summary>
    private Transform transform;
    private TunnelComponent tunnelComponent;

    /// <summary>
    /// Distance of the camera whose result is currently chosen in CompleteJob; reset to
    /// float.MaxValue on each pass.
    /// </summary>
    private float closestDistance;

    private void Awake()
    {
        if (layerMask == 0)
        {
            layerMask = LayerMask.GetMask("Building", "World", "WorldLarge");
        }

        // May be null, in which case every camera bypasses the tunnel rule in CompleteJob.
        tunnelComponent = GetComponentInChildren<TunnelComponent>();
        
        if (overrideTransform)
        {
            transform = overrideTransform;
        }
        else
        {
            transform = gameObject.transform;
        }
    }

    private void OnEnable()
    {
        if (UnitySingleton<OcclusionManager>.Instance)
        {
            UnitySingleton<OcclusionManager>.GetRawInstance().Assign(this);
        }
    }

    private void OnDisable()
    {
        if (UnitySingleton<OcclusionManager>.InstanceExists)
        {
            UnitySingleton<OcclusionManager>.GetRawInstance().Unassign(this);
        }
    }

    private void OnDestroy()
    {
        // A scheduled batch still writes into results, so it must finish before the arrays are
        // freed.
        jobHandle.Complete();
        
        if (commands.IsCreated)
        {
            commands.Dispose();
            results.Dispose();
            cameraDistances.Dispose();
        }
    }

    /// <summary>
    /// With one call per frame the published result trails the scheduling by one call. With
    /// bForceComplete, a job scheduled by this same call is finished at once. If this call already
    /// completed a job, bJobStarted is false and the second check does nothing.
    /// </summary>
    public void CalculateOcclusion(bool bForceComplete = false)
    {
        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        if (bJobStarted)
        {
            CompleteJob();
        }
        else
        {
            StartJob();
        }

        if (bForceComplete && bJobStarted)
        {
            CompleteJob();
        }
    }

    private bool bJobStarted;
    private JobHandle jobHandle;
    private NativeArray<RaycastHit> results;
    private NativeArray<RaycastCommand> commands;
    private NativeArray<float> cameraDistances;
    private int cameraCountJob;

    private void StartJob()
    {
        if (bJobStarted)
        {
            return;
        }

        List<GameplayCamera> cameras = UnitySingleton<GameplayCameraManager>.Instance.GetCameras();
        int cameraCount = cameras.Count;
        // The arrays are sized from the camera count, so adding or removing a camera reallocates
        // all three.
        if (cameraCountJob != cameraCount || !commands.IsCreated)
        {
            if (commands.IsCreated)
            {
                commands.Dispose();
                results.Dispose();
                cameraDistances.Dispose();
            }
            
            cameraCountJob = cameraCount;
            // Two commands per camera; for example, 3 cameras give 6 commands, 6 results and 3
            // distances.
            commands = new NativeArray<RaycastCommand>(cameraCountJob * 2, Allocator.Persistent);
            results = new NativeArray<RaycastHit>(commands.Length, Allocator.Persistent);
            cameraDistances = new NativeArray<float>(cameraCountJob, Allocator.Persistent);
        }

        int commandIndex = 0;
        int distanceIndex = 0;
        foreach (var gameplayCamera in cameras)
        {
            Vector3 position = transform.position;
            Vector3 cameraPosition = gameplayCamera.transform.position;
            
            Vector3 toCameraRay = position - cameraPosition;
            Vector3 toComponentRay = cameraPosition - position;

            float magnitude = toCameraRay.magnitude;
            cameraDistances[distanceIndex++] = magnitude;

            // For camera i, slot 2i holds the ray from the camera toward the object and slot 2i+1
            // the reverse ray. Both rays are limited to the straight-line distance.
            commands[commandIndex++] = new RaycastCommand(from: cameraPosition, direction: toCameraRay.normalized, distance: magnitude, layerMask: layerMask);
            commands[commandIndex++] = new RaycastCommand(from: position, direction: toComponentRay.normalized, distance: magnitude, layerMask: layerMask);
        }

        jobHandle = RaycastCommand.ScheduleBatch(commands, results, 1);
        bJobStarted = true;
    }

    private void CompleteJob()
    {
        if (!bJobStarted)
        {
            return;
        }
        
        bJobStarted = false;
        jobHandle.Complete();

        List<GameplayCamera> cameras = UnitySingleton<GameplayCameraManager>.Instance.GetCameras();
        // If cameras changed since scheduling, the slots no longer line up with the cameras, so
        // the results are dropped.
        if (cameras.Count == cameraCountJob)
        {
            int commandIndex = 0;
            occlusionType = OcclusionType.Full;
            // Because this starts at float.MaxValue, the first camera's result always replaces the
            // starting Full state.
            closestDistance = float.MaxValue;

            int distanceIndex = 0;
            foreach (var gameplayCamera in cameras)
            {
                GameplayCameraTunnel reference = gameplayCamera.GetGameplayCameraTunnel();
                
                bool bIsInTunnel = reference.IsInTunnel();
                bool bByPass = true;
                bool bTunnelInside = false;
                
                if (tunnelComponent)
                {
                    bTunnelInside = tunnelComponent.IsInTunnel();
                    // Bypass is true when the camera is outside any tunnel or in the same tunnel
                    // id as the object.
                    bByPass = tunnelComponent.GetTunnelID() == reference.GetCurrentTunnelID() || !bIsInTunnel;
                }

                float magnitude = cameraDistances[distanceIndex++];
                bool bSelfHit = false;
                
                // After these checks bSelfHit is true if either of the camera's two rays hit
                // something. magnitude becomes the hit distance of the slot read here, otherwise
                // it stays the full camera distance.
                RaycastHit focusRayHit = results[commandIndex];
                if (focusRayHit.collider)
                {
                    magnitude = focusRayHit.distance;
                    bSelfHit = true;
                }
                
                RaycastHit selfRayHit = results[commandIndex];
                if (!bSelfHit)
                {
                    if (selfRayHit.collider)
                    {
                        magnitude = selfRayHit.distance;
                        bSelfHit = true;
                    }
                }

                // Each camera uses two result slots, so the index moves forward by two per camera.
                commandIndex++;
                
                if (!bSelfHit && results[commandIndex++].collider)
                {
                    bSelfHit = true;
                }

                // inverse comparison to our enum
                OcclusionType calculatedOcclusionType;
                // Worked cases: an object in a tunnel with a camera in a different tunnel gives
                // Full. With a hit, an object in a tunnel seen from outside gives Full, while both
                // outside gives Half. With no hit the result is None.
                if (!bByPass && bTunnelInside) 
                {
                    calculatedOcclusionType = OcclusionType.Full;
                } 
                else if (bSelfHit)
                {
                    calculatedOcclusionType = (bTunnelInside ^ bIsInTunnel) ? OcclusionType.Full : OcclusionType.Half;
                } 
                else 
                {
                    calculatedOcclusionType = OcclusionType.None;
                }

                // A camera's result wins when its enum value is lower or it is closer than the
                // current pick, so a closer camera can replace a lower enum value.
                if (occlusionType > calculatedOcclusionType || closestDistance > magnitude)
                {
                    occlusionType = calculatedOcclusionType;
                    closestDistance = magnitude;
                }
            }
            
            onOcclusionUpdated?.Invoke(occlusionType);
        }
    }

    public OcclusionType GetOcclusionType()
    {
        return occlusionType;
    }
}
