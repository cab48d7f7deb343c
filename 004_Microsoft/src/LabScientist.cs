/*
 * Handles talking to one scientist in the find-the-scientists world mission. On interact, the
 * mission state picks one of three dialogs, which plays line by line on that player's mission
 * canvas while gameplay input is disabled. After the dialog, if this scientist has not been found
 * yet, the player's camera turns to a GUID-tagged focus point and the scientist is marked found on
 * the mission. Input is then re-enabled. Per-player tracking stops the same player from starting
 * overlapping dialogs, and virtual hooks let subclasses add steps before, during and after the
 * dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

public class LabScientist : ActionInteract
{
    [SerializeField]
    private FindScientistsType scientistType;

    [SerializeField]
    private MissionDialogScriptableObject foundDialog;

    [SerializeField]
    private MissionDialogScriptableObject alreadyFoundDialog;

    [SerializeField]
    private MissionDialogScriptableObject foundAllDialog;

    [SerializeField, WorldMission]
    private string findScientistMissionGuidStr;

    [SerializeField]
    private string cameraFocusGUIDStr;

    /// <summary>
    /// Players currently inside a dialog with this scientist; an entry is added at the start of
    /// PlayDialog_Enumerator and removed at its end.
    /// </summary>
    private List<PlayerController> playingDialogControllers = new List<PlayerController>();

    protected override void OnInteract(PlayerController playerController)
    {
        // While the mission is active, the dialog depends on whether this scientist is already
        // found. Once the mission is completed, the found-all dialog plays. If the mission is
        // neither active nor completed, or the GUID does not parse, nothing plays.
        if (Guid.TryParse(findScientistMissionGuidStr, out Guid findScientistGuid))
        {
            WorldMissionWobblyIslandFindScientists scientistsMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(findScientistGuid) as WorldMissionWobblyIslandFindScientists;
            if (scientistsMission)
            {
                if (scientistsMission.HasFound(scientistType))
                {
                    PlayDialog(playerController, alreadyFoundDialog);
                }
                else
                {
                    PlayDialog(playerController, foundDialog);
                }
            }
            else if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(findScientistGuid))
            {
                PlayDialog(playerController, foundAllDialog);
            }
        }
    }

    private void PlayDialog(PlayerController playerController, MissionDialogScriptableObject dialogData)
    {
        StartCoroutine(PlayDialog_Enumerator(playerController, dialogData));
    }

    private IEnumerator PlayDialog_Enumerator(PlayerController playerController, MissionDialogScriptableObject dialogData)
    {
        // A second interact from the same player while a dialog is running is dropped here.
        if (playingDialogControllers.Contains(playerController))
        {
            yield break;
        }

        playingDialogControllers.Add(playerController);

        int dialogIndex = 0;

        PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
        if (playerBasedUI)
        {
            UIPlayerBasedMissionCanvas missionCanvas = playerBasedUI.GetUIMissionCanvas();
            if (missionCanvas)
            {
                MissionDialogData[] dialog = dialogData.GetDialogDatas();
                yield return OnPrePlayDialog(playerController);
                // The loop also stops if the player object is destroyed. Each line waits until the
                // canvas reports a request for the next line; if the canvas is destroyed, the wait
                // never ends.
                while (dialog != null && dialogIndex < dialog.Length && playerController)
                {
                    missionCanvas.ShowMissionDialog(dialog[dialogIndex]);
                    yield return OnDialogLinePlayed(playerController, dialogIndex);
                    dialogIndex++;

                    yield return new WaitUntil(() => { return missionCanvas && missionCanvas.HasRequestedNextMissionDialog(); });
                }

                if (missionCanvas)
                {
                    missionCanvas.HideMissionDialog(0f);
                }

                // The found state is only marked inside this hook, after the last line, so
                // replaying the dialog before it finishes cannot mark the scientist twice.
                yield return OnPostPlayedDialog(playerController);

                // Input is disabled again for a tenth of a second after the post hook re-enabled
                // it, which blocks input for a moment as the dialog closes.
                playerController.GetPlayerControllerInputManager()?.DisableGameplayInput(this);
                yield return new WaitForSeconds(0.1f);
                playerController.GetPlayerControllerInputManager()?.EnableGameplayInput(this);
            }
        }

        // The player is removed here even when the UI or canvas was missing and no dialog played.
        playingDialogControllers.Remove(playerController);
    }

    protected virtual IEnumerator OnPrePlayDialog(PlayerController playerController)
    {
        // Gameplay input is disabled here using this scientist as the key; OnPostPlayedDialog
        // re-enables it with the same key.
        var pc = playerController.GetComponent<PlayerControllerInputManager>();
        if (pc)
        {
            pc.DisableGameplayInput(this);
        }
        yield return null;
    }

    protected virtual IEnumerator OnDialogLinePlayed(PlayerController playerController, int dialogIndex)
    {
        yield return null;
    }

    protected virtual IEnumerator OnPostPlayedDialog(PlayerController playerController)
    {
        if (Guid.TryParse(findScientistMissionGuidStr, out Guid findScientistGuid))
        {
            WorldMissionWobblyIslandFindScientists worldMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(findScientistGuid) as WorldMissionWobblyIslandFindScientists;
            // The camera step and Found run only for a scientist not yet found, and only when the
            // camera GUID parses.
            if (worldMission && !worldMission.HasFound(scientistType) && Guid.TryParse(cameraFocusGUIDStr, out Guid cameraFocusGuid))
            {
                GUIDComponent cameraFocusGC = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(cameraFocusGuid);
                if (cameraFocusGC)
                {
                    CameraFocusLookAt cameraFocus = cameraFocusGC.GetComponent<CameraFocusLookAt>();

                    if (cameraFocus)
                    {
                        playerController.SetOwnerCameraFocus(cameraFocus);

                        // Waits for the camera to finish smoothing and then one more second, so
                        // the player sees the scientist before Found updates the mission.
                        yield return new WaitUntil(() => { return cameraFocus && cameraFocus.HasFinishedSmoothing(); });

                        yield return new WaitForSeconds(1f);

                        if (worldMission)
                        {
                            worldMission.Found(scientistType);
                        }

                        yield return new WaitForSeconds(2f);

                        if (playerController)
                        {
                            playerController.SetOwnerCameraFocusPlayer();
                        }
                    }
                }
            }
        }

        var pc = playerController.GetComponent<PlayerControllerInputManager>();
        if (pc)
        {
            pc.EnableGameplayInput(this);
        }
        yield return null;
    }

    /// <summary>
    /// Interaction is offered only when the base class allows it and the mission is either active
    /// or completed, which matches the cases where OnInteract plays a dialog.
    /// </summary>
    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (!base.IsAvaliableToEnter(playerController))
        {
            return false;
        }

        if (Guid.TryParse(findScientistMissionGuidStr, out Guid findScientistGuid))
        {
            WorldMissionWobblyIslandFindScientists scientistsMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(findScientistGuid) as WorldMissionWobblyIslandFindScientists;
            if (scientistsMission)
            {
                scientistsMission.HasFound(scientistType);
                return true;
            }
            else if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(findScientistGuid))
            {
                return true;
            }
        }

        return false;
    }
}
