/*
 * Plays the basement cutscene for placing all wheels to local players near the Jelly Man. The
 * component follows the mission's all-wheels-placed event once the mission is active. When that
 * event fires, local players in the cutscene radius watch a dialog cutscene. On one dialog line
 * the camera turns to the door and the mission records that the dialog has played. A trigger lets
 * a player who missed the event see the cutscene later.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;

public class JellyManBasementMissionPlacedWheels : HawkNetworkSubBehaviour
{
    [SerializeField][WorldMission] string basementMissionGUIDStr;
    [SerializeField] PlayerControllersRadius cutsceneRadius;
    [SerializeField] CameraFocusTransition jellyManCamera;
    [SerializeField] MissionDialogScriptableObject placedAllWheelsDialog;
    [SerializeField] CameraFocusTransition doorCamera;
    [SerializeField] WobblyPlayerCharacterTrigger characterTrigger;

    Guid basementMissionGUID;
    WorldMissionWobblyIslandJellyManBasement mission;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // An active mission is wired up at once, and the start callback covers a later start; an
        // unparsable string leaves the component unwired.
        if (Guid.TryParse(basementMissionGUIDStr, out basementMissionGUID))
        {
            WorldMission worldMission = WorldMissionManager.Instance.GetActiveMission(basementMissionGUID);
            if (worldMission)
            {
                OnMissionStarted(worldMission);
            }

            WorldMissionManager.Instance.AddStartCallback(basementMissionGUID, OnMissionStarted);
        }

        characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;
    }
    private void OnDestroy()
    {
        if (WorldMissionManager.InstanceExists)
        {
            WorldMissionManager.Instance.RemoveStartCallback(basementMissionGUID, OnMissionStarted);
        }

        UnhookMissionCallbacks();
    }

    void OnMissionStarted(WorldMission mission)
    {
        // The cast gives null for a mission of another type, and HookMissionCallbacks then
        // subscribes to nothing.
        this.mission = mission as WorldMissionWobblyIslandJellyManBasement;

        HookMissionCallbacks();
    }
    void HookMissionCallbacks()
    {
        if (mission)
        {
            mission.onPlacedAllWheels += OnPlacedAllWheels; ;
        }
    }
    void UnhookMissionCallbacks()
    {
        if (mission)
        {
            mission.onPlacedAllWheels -= OnPlacedAllWheels; ;
        }
    }

    /// <summary>
    /// Catch-up path: if all wheels are placed but the dialog is not yet marked as played, entering
    /// the trigger runs the cutscene for whoever is in the radius now.
    /// </summary>
    void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        if (mission)
        {
            if (mission.HasPlacedAllWheels() && !mission.HasPlacedWheelsDialogPlayed())
            {
                OnPlacedAllWheels();
            }
        }
    }

    void OnPlacedAllWheels()
    {
        // Only local players in the radius count; with none, no cutscene starts, and the trigger
        // can start it later.
        List<PlayerController> controllers = cutsceneRadius.GetPlayerControllers(bLocalOnly: true);
        if (controllers.Count > 0)
        {
            StartCoroutine(Cutscene(controllers));
        }
    }

    System.Collections.IEnumerator Cutscene(List<PlayerController> controllers)
    {
        yield return WorldMissionManager.Instance.PlaySimpleCutscene(this, controllers,
                                                                     jellyManCamera,
                                                                     placedAllWheelsDialog,
                                                                     OnPlacedWheelDialogIndexPlayed);
    }

    /// <summary>
    /// Callback for each played dialog line. Only index 3 does anything: it cuts to the door camera
    /// if one is set, waits one second, marks the dialog as played, then waits another second.
    /// </summary>
    System.Collections.IEnumerator OnPlacedWheelDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
    {
        if (dialogIndex == 3)
        {
            if (doorCamera)
            {
                yield return doorCamera.SetToCamera(controllers);
            }

            yield return new WaitForSeconds(1.0f);

            if (mission)
            {
                mission.PlacedWheelsDialogPlayed();
            }

            yield return new WaitForSeconds(1.0f);
        }
    }
}
