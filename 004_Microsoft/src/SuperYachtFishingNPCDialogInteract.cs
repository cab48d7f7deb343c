/*
 * An NPC whose dialog depends on the super yacht fishing mission. Once the mission is completed,
 * it plays the collected dialog. While the mission is active, it plays a group cutscene the first
 * time all fish are found, then the collected dialog, or the not-collected dialog if fish remain.
 * The cutscene collects the players in a radius, focuses the camera, and plays dialog whose line
 * index can move the camera. It marks the cutscene done only if players took part. Nothing happens
 * when the GUID string fails to parse or the mission is neither completed nor active.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SuperYachtFishingNPCDialogInteract : ActionInteract
{
    [SerializeField] MissionDialogScriptableObject notCollectedAllFishDialog;
    [SerializeField] MissionDialogScriptableObject collectedAllFishDialog;
    [SerializeField] MissionDialogScriptableObject collectedAllFishDialogCutscene;

    [SerializeField] CameraFocusTransition cameraFocus;
    [SerializeField] CameraFocusTransition chartCameraFocus;

    [SerializeField, WorldMissionAttribute] string superYachtMissionGuidStr;
    [SerializeField] PlayerControllersRadius cutsceneRadius;

    protected override void OnInteract(PlayerController playerController)
    {
        if (System.Guid.TryParse(superYachtMissionGuidStr, out System.Guid superYachtMissionGuid))
        {
            if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(superYachtMissionGuid))
            {
                StartCoroutine(Dialog(playerController, collectedAllFishDialog));
            }
            else
            {
                var superYacht = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission<WorldMissionWobblyIslandFishingSuperYacht>(superYachtMissionGuid);

                if (superYacht)
                {
                    // The cutscene is tested first, so the collected dialog plays only after the
                    // cutscene has been recorded as complete.
                    if (superYacht.HasCompletedFoundAllFishes() && superYacht.HasCompletedFoundAllFishesCutscene() == false)
                    {
                        StartCoroutine(Cutscene(superYacht));
                    }
                    else if (superYacht.HasCompletedFoundAllFishes())
                    {
                        StartCoroutine(Dialog(playerController, collectedAllFishDialog));
                    }
                    else
                    {
                        StartCoroutine(Dialog(playerController, notCollectedAllFishDialog));
                    }
                }
            }
        }
    }

    IEnumerator Cutscene(WorldMissionWobblyIslandFishingSuperYacht mission)
    {
        List<PlayerController> controllers = cutsceneRadius.GetPlayerControllers(true);
        // The start and end calls share the same controller list, so the players who began the
        // cutscene are the ones released.
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers, false, false);

        if (cameraFocus)
        {
            yield return cameraFocus.SetToCamera(controllers, true);
        }

        if (collectedAllFishDialogCutscene)
        {
            yield return collectedAllFishDialogCutscene.PlayDialogLocally(controllers, CutsceneDialogPlayedIndex);
        }

        // The cutscene is recorded only when at least one player was in range and the mission
        // still exists. Otherwise it can be shown again on a later interaction.
        if (controllers.Count > 0 && mission)
        {
            mission.CompleteFoundAllFishesCutscene();
        }

        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);
    }

    IEnumerator CutsceneDialogPlayedIndex(int dialogIndex, List<PlayerController> controllers)
    {
        switch (dialogIndex)
        {
            case 4: //Chart seen
                if (chartCameraFocus)
                {
                    yield return chartCameraFocus.SetToCamera(controllers, true);
                }
                break;
            case 5:
                if (cameraFocus)
                {
                    yield return cameraFocus.SetToCamera(controllers, true);
                }
                break;
        }
    }

    /// <summary>
    /// Runs a simple cutscene for only the interacting player.
    /// </summary>
    IEnumerator Dialog(PlayerController playerController, MissionDialogScriptableObject dialog)
    {
        yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, new List<PlayerController>() { playerController }
            , cameraFocus, dialog);
    }
}
