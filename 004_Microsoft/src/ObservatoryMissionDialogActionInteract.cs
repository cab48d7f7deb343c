/*
 * An interactable character that plays a different dialog cutscene depending on the observatory
 * mission's state. GetDialog picks the dialog. If the mission is completed it returns
 * postMissionDialog. While it is active, it returns findingBootsDialog after the correct codes or
 * findingCodesDialog after the intro, and otherwise null. A null result also makes the interaction
 * unavailable. Each player gets their own cutscene, and playingDialogs keeps one player from
 * starting a second. During findingCodesDialog, the camera moves to the telescope, the terminals,
 * and back to this character at set lines.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ObservatoryMissionDialogActionInteract : ActionInteract
{
    [SerializeField]
    MissionDialogScriptableObject findingCodesDialog;
    [SerializeField]
    MissionDialogScriptableObject findingBootsDialog;
    [SerializeField]
    MissionDialogScriptableObject postMissionDialog;

    [SerializeField]
    [WorldMission]
    string missionGUIDStr;

    [SerializeField]
    CameraFocusTransition cameraFocus;

    [SerializeField]
    CameraFocusTransition telecopeCameraFocus;
    [SerializeField]
    CameraFocusTransition terminalsCameraFocus;

    /// <summary>
    /// Maps each player to the dialog they are watching; an entry lasts for the whole cutscene.
    /// </summary>
    Dictionary<PlayerController, MissionDialogScriptableObject> playingDialogs = new Dictionary<PlayerController, MissionDialogScriptableObject>();

    protected override void OnInteract(PlayerController playerController)
    {
        var dialog = GetDialog();
        if(dialog)
        {
            // A player already in a cutscene here is ignored until it ends.
            if (playerController && !playingDialogs.ContainsKey(playerController))
            {
                StartCoroutine(PlayDialog(dialog, playerController));
            }
        }
    }

    IEnumerator PlayDialog(MissionDialogScriptableObject dialog, PlayerController playerController)
    {
        var localControllers = new List<PlayerController>();
        localControllers.Add(playerController);

        // Added before the cutscene starts, so OnPlayedDialogIndex can look up which dialog is
        // playing.
        playingDialogs.Add(playerController, dialog);
        yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, localControllers, cameraFocus, dialog, OnPlayedDialogIndex);
        playingDialogs.Remove(playerController);
    }

    protected virtual IEnumerator OnPlayedDialogIndex(int dialogIndex, List<PlayerController> localControllers)
    {
        // PlayDialog passes a list holding exactly one controller, the interacting player.
        if(localControllers.Count > 0)
        {
            var controller = localControllers[0];
            if(controller)
            {
                if (playingDialogs.TryGetValue(controller, out var dialog))
                {
                    if (dialog == findingCodesDialog)
                    {
                        if (dialogIndex == 2)
                        {
                            if (telecopeCameraFocus)
                            {
                                yield return telecopeCameraFocus.SetToCamera(localControllers);
                            }
                        }
                        else if(dialogIndex == 3)
                        {
                            if (cameraFocus)
                            {
                                yield return cameraFocus.SetToCamera(localControllers);
                            }
                        }
                        else if(dialogIndex == 4)
                        {
                            if(terminalsCameraFocus)
                            {
                                yield return terminalsCameraFocus.SetToCamera(localControllers);
                            }
                        }
                        else if(dialogIndex == 5)
                        {
                            if (cameraFocus)
                            {
                                yield return cameraFocus.SetToCamera(localControllers);
                            }
                        }
                    }
                }
            }

            // Every line ends with a one-frame pause, whether or not the camera moved.
            yield return null;
        }
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        // No dialog for the current state makes the character unavailable to interact with.
        return base.IsAvaliableToEnter(playerController) && GetDialog();
    }

    public MissionDialogScriptableObject GetDialog()
    {
        if(System.Guid.TryParse(missionGUIDStr, out var guid))
        {
            if(!UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(guid))
            {
                var mission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandObservatory>();
                if(mission)
                {
                    if(mission.HasDoneCorrectCodes())
                    {
                        return findingBootsDialog;
                    }
                    else if(mission.HasPlayedIntro())
                    {
                        return findingCodesDialog;
                    }
                }
            }
            else
            {
                return postMissionDialog;
            }
        }

        // Returned when the GUID does not parse, or when the mission is not completed and is not
        // active or has not played its intro.
        return null;
    }
}
