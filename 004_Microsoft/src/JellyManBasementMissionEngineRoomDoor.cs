/*
 * Keeps an engine room door locked until the basement mission's wheels are all placed, and swaps
 * one material on a light renderer to show whether it is locked or unlocked. On start it parses
 * the mission GUID. A completed mission unlocks the door at once, an already active mission is
 * hooked straight away, and a start callback hooks a mission that starts later. Once hooked, the
 * mission's wheel state picks locked or unlocked, and the all-wheels-placed dialog event plays a
 * beep and then unlocks. The door's interaction component asks IsDoorInteractable, which returns
 * the flag these paths set.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class JellyManBasementMissionEngineRoomDoor : MonoBehaviour
{
    [SerializeField]
    [WorldMission]
    private string jellyBasementMissionGUIDStr = null;

    [SerializeField]
    private TransitionDoorActionInteract actionInteract = null;

    [SerializeField]
    private Renderer lightRenderer = null;

    [SerializeField]
    private int lightMaterialIndex = 0;

    [SerializeField]
    private Material lightUnlockedMaterial = null;

    [SerializeField]
    private Material lightLockedMaterial = null;

    [SerializeField]
    [FMODUnity.EventRef]
    private string unlockedSound = "event:/Objects/JellyManMission/Objects_JellyMission_EngineRoomDoor_OpenBeep";

    /// <summary>
    /// Stays Guid.Empty when the string fails to parse; then no mission callbacks are registered
    /// and the door stays locked.
    /// </summary>
    private Guid missionGuid = Guid.Empty;
    private WorldMissionWobblyIslandJellyManBasement mission = null;

    private bool bDoorInteractable = false;

    private void Start()
    {
        if(Guid.TryParse(jellyBasementMissionGUIDStr, out missionGuid))
        {
            if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGuid))
            {
                OnPlacedAllWheels();
            }
            else
            {
                WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGuid);
                if(activeMission)
                {
                    OnMissionStarted(activeMission);
                }
            }

            // Registered after the current state is handled, so a mission that starts later is
            // still hooked.
            UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(missionGuid, OnMissionStarted);
        }

        if(actionInteract)
        {
            actionInteract.isInteractable.AddCallback(IsDoorInteractable);
        }
    }

    void OnDestroy()
    {
        // Unhooking first drops the dialog event subscription, so the mission no longer holds a
        // handler on this destroyed component.
        UnhookMissionCallbacks();

        // InstanceExists lets teardown skip the manager when it has already gone, instead of
        // touching Instance.
        if(UnitySingleton<WorldMissionManager>.InstanceExists)
        {
            UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(missionGuid, OnMissionStarted);
        }
    }

    private void OnMissionStarted(WorldMission mission)
    {
        // The cast gives null for any other mission type, and HookMissionCallbacks then does
        // nothing.
        this.mission = mission as WorldMissionWobblyIslandJellyManBasement;
        HookMissionCallbacks();
    }

    private void HookMissionCallbacks()
    {
        if(mission)
        {
            mission.onPlacedAllWheelsDialogPlayed += OnPlacedAllWheelsDialogPlayed;

            if (mission.HasPlacedAllWheels())
            {
                OnPlacedAllWheels();
            }
            else
            {
                OnNotPlacedAllWheels();
            }
        }
    }

    private void UnhookMissionCallbacks()
    {
        if (mission)
        {
            mission.onPlacedAllWheelsDialogPlayed -= OnPlacedAllWheelsDialogPlayed;
        }
    }

    private void OnPlacedAllWheelsDialogPlayed()
    {
        if(!string.IsNullOrEmpty (unlockedSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(unlockedSound, transform.position);
        }
        OnPlacedAllWheels();
    }

    private void OnPlacedAllWheels()
    {
        bDoorInteractable = true;

        if (lightRenderer)
        {
            // The array is edited and assigned back because changing the returned array alone does
            // not update the renderer. lightMaterialIndex must be within the renderer's material
            // count.
            Material[] materials = lightRenderer.sharedMaterials;
            materials[lightMaterialIndex] = lightUnlockedMaterial;
            lightRenderer.sharedMaterials = materials;
        }
    }

    private void OnNotPlacedAllWheels()
    {
        bDoorInteractable = false;

        if (lightRenderer)
        {
            Material[] materials = lightRenderer.sharedMaterials;
            materials[lightMaterialIndex] = lightLockedMaterial;
            lightRenderer.sharedMaterials = materials;
        }
    }

    private bool IsDoorInteractable(PlayerController playerController)
    {
        return bDoorInteractable;
    }
}
