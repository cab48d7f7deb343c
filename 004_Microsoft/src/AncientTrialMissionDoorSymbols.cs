/*
 * Swaps a renderer's shared material between lit and unlit to mirror whether the hat has been
 * delivered in the trials mission. Start registers for mission starts, then either treats a
 * completed mission as delivered or hooks the currently active mission. Hooking subscribes to
 * onDeliveredHat and applies the current state immediately. OnDestroy removes the start callback
 * and the event subscription.
 */
using UnityEngine;

public class AncientTrialMissionDoorSymbols : MonoBehaviour
{
    [SerializeField]
    [WorldMission]
    private string ancientMissionGUIDStr;
    [SerializeField]
    private Renderer renderer;
    [SerializeField]
    private Material litMaterial;
    [SerializeField]
    private Material nonLitMaterial;

    private System.Guid ancientMissionGUID;
    private WorldMissionWobblyIslandAncientTrials activeMission;

    private void Start()
    {
        if(System.Guid.TryParse(ancientMissionGUIDStr, out ancientMissionGUID))
        {
            // Registered before the state checks; an active mission found below is also hooked
            // directly.
            WorldMissionManager.Instance.AddStartCallback(ancientMissionGUID, OnMissionStarted);

            if (WorldMissionManager.Instance.IsMissionCompleted(ancientMissionGUID))
            {
                // A completed mission is shown lit, and no mission event is hooked.
                OnDeliveredHat();
            }
            else
            {
                WorldMission world = WorldMissionManager.Instance.GetActiveMission(ancientMissionGUID);
                if(world)
                {
                    OnMissionStarted(world);
                }
            }
        }
    }

    private void OnDestroy()
    {
        if (WorldMissionManager.InstanceExists)
        {
            WorldMissionManager.Instance.RemoveStartCallback(ancientMissionGUID, OnMissionStarted);
        }

        UnhookMissionCallbacks();
    }

    private void OnMissionStarted(WorldMission mission)
    {
        activeMission = mission as WorldMissionWobblyIslandAncientTrials;

        HookMissionCallbacks();
    }

    private void HookMissionCallbacks()
    {
        if(activeMission)
        {
            activeMission.onDeliveredHat += OnDeliveredHat;
            if (activeMission.HasDeliveredHat())
            {
                OnDeliveredHat();
            }
            else
            {
                OnNotDeliveredHat();
            }
        }
    }

    private void UnhookMissionCallbacks()
    {
        if(activeMission)
        {
            activeMission.onDeliveredHat -= OnDeliveredHat;
        }
    }

    /// <summary>
    /// Assigning sharedMaterial swaps the material the renderer uses without creating a
    /// per-renderer material instance.
    /// </summary>
    private void OnDeliveredHat()
    {
        if (renderer)
        {
            renderer.sharedMaterial = litMaterial;
        }
    }

    private void OnNotDeliveredHat()
    {
        if (renderer)
        {
            renderer.sharedMaterial = nonLitMaterial;
        }
    }
}
