/*
 * Plays a mission dialog to a player who interacts, provided the listed missions are completed in
 * the save data and active in the mission manager. RequestEnter records the controller and starts
 * the PlayDialog coroutine directly, with no server round trip. PlayDialog calls virtual hooks
 * before and after the cutscene, before the first line, after each line and after the last, so
 * subclasses can add camera moves or rewards. The playingDialogControllers list blocks a second
 * entry by the same player and lets OnDisable and OnDestroy stop cutscenes and hide the dialog for
 * anyone mid-conversation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

public class ActionInteractMissionDialog : MonoBehaviour, IActionEnterExitInteract
{
    /// <summary>
    /// Returned unchanged by GetOrderID.
    /// </summary>
    [SerializeField] private int orderID;
    [SerializeField] private MissionDialogScriptableObject dialogData;
    /// <summary>
    /// Mission GUID strings that MeetsRequirements parses with Guid.Parse, so a malformed entry
    /// throws a FormatException instead of failing the check.
    /// </summary>
    [SerializeField, WorldMission] private string[] requiredMissionsCompleted;
    [SerializeField, WorldMission] private string[] requiredMissionsActive;

    private string interactString;
    /// <summary>
    /// Controllers currently inside PlayDialog; added in RequestEnter and removed near the end of
    /// the coroutine.
    /// </summary>
    private List<PlayerController> playingDialogControllers = new List<PlayerController>();

    /// <summary>
    /// Hides the dialog at once for any player still listed; unlike OnDisable it neither stops
    /// cutscenes nor clears the list.
    /// </summary>
    protected virtual void OnDestroy()
    {
        for (int i = 0; i < playingDialogControllers.Count; i++) {
            if (playingDialogControllers[i]) {
                PlayerBasedUI playerBasedUI = playingDialogControllers[i].GetPlayerBasedUI();
                if (playerBasedUI) {
                    playerBasedUI.GetUIMissionCanvas()?.HideMissionDialog(0.0f);
                }
            }
        }
    }

    /// <summary>
    /// Stops the cutscene and hides the dialog for every player still in conversation, then clears
    /// the list. If no WorldMissionManager instance is found, nothing is stopped and the list is
    /// left as it is.
    /// </summary>
    protected virtual void OnDisable()
    {
        WorldMissionManager worldMissionManager = UnitySingleton<WorldMissionManager>.GetRawInstance();
        if (worldMissionManager)
        {
            foreach (var playingDialogController in playingDialogControllers)
            {
                if (playingDialogController)
                {
                    worldMissionManager.StopCutscene(this, playingDialogController);
                    PlayerBasedUI playerBasedUI = playingDialogController.GetPlayerBasedUI();
                    if (playerBasedUI) {
                        playerBasedUI.GetUIMissionCanvas()?.HideMissionDialog(0.0f);
                    }
                }
            }
            playingDialogControllers.Clear();
        }
    }

    /// <summary>
    /// Without a player UI or mission canvas, only the pre- and post-cutscene hooks run. The
    /// controller is removed from the list before the post-cutscene hook in every path that reaches
    /// the end, so the player can enter again.
    /// </summary>
    private IEnumerator PlayDialog(PlayerController playerController)
    {
        yield return OnPreCutscene(playerController); // Pre Dialog

        int dialogIndex = 0;
        PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
        if (playerBasedUI) {
            UIPlayerBasedMissionCanvas missionCanvas = playerBasedUI.GetUIMissionCanvas();
            if (missionCanvas) {
                MissionDialogData[] dialog = dialogData.GetDialogDatas();
                // The cutscene starts before the pre-dialog hook, so subclass hooks such as camera
                // moves run while the cutscene is active.
                yield return UnitySingleton<WorldMissionManager>.Instance.StartCutsceneCheck(this, playerController, false, false);
                yield return OnPrePlayDialog(playerController); // Pre Print Dialogue
                // Ends early if the player controller or canvas is destroyed mid-dialog; a null
                // dialog array goes straight to the cleanup below.
                while (dialog != null && dialogIndex < dialog.Length && playerController && missionCanvas) {
                    missionCanvas.ShowMissionDialog(dialog[dialogIndex], true);
                    
                    yield return OnDialogLinePlayed(playerController, dialogIndex); // Play Dialog
                    
                    dialogIndex++;
                    
                    // Also resumes when the canvas is destroyed, so the coroutine cannot wait
                    // forever on a missing canvas.
                    yield return new WaitUntil(() => !missionCanvas || missionCanvas.HasRequestedNextMissionDialog());
                }
                
                if (missionCanvas)
                    missionCanvas.HideMissionDialog(0f);

                yield return OnPostPlayedDialog(playerController); // Post Print Dialogue
                
                // Gameplay input is blocked for 0.1 seconds after the dialog closes and then
                // re-enabled; both calls pass this as the key.
                playerController.GetPlayerControllerInputManager()?.DisableGameplayInput(this, true);
                yield return new WaitForSeconds(0.1f);
                playerController.GetPlayerControllerInputManager()?.EnableGameplayInput(this);
                
                UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, playerController);
            }
        }

        playingDialogControllers.Remove(playerController); // Remove this controller
        yield return OnPostCutscene(playerController); // Post Dialog
    }

    protected virtual IEnumerator OnPreCutscene(PlayerController playerController)
    {
        yield return null;
    }

    protected virtual IEnumerator OnPostCutscene(PlayerController playerController)
    {
        yield return null;
    }
    
    protected virtual IEnumerator OnPrePlayDialog(PlayerController playerController)
    {
        yield return null;
    }

    protected virtual IEnumerator OnDialogLinePlayed(PlayerController playerController, int dialogIndex)
    {
        yield return null;
    }

    protected virtual IEnumerator OnPostPlayedDialog(PlayerController playerController)
    {
        yield return null;
    }

    #region Action Interface

    /// <summary>
    /// Requirements are rechecked here and a failing player gets nothing. The controller is added
    /// before the coroutine starts, so IsAvaliableToEnter refuses this player until the dialog
    /// ends.
    /// </summary>
    public void RequestEnter(PlayerController playerController)
    {
        if (!MeetsRequirements(playerController)) {
            return;
        }

        playingDialogControllers.Add(playerController);
        StartCoroutine(PlayDialog(playerController));
    }

    public void RequestExit(PlayerController playerController)
    {
    }

    public void ServerFailedRequest(PlayerController playerController)
    {
    }

    public void ServerSuccessfullyEntered(PlayerController playerController)
    {
    }

    public void ServerSuccessfullyExited(PlayerController playerController)
    {
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }


    /// <summary>
    /// The localized text is fetched once and cached; an empty result is looked up again on the
    /// next call.
    /// </summary>
    public virtual string GetInteractString(PlayerController playerController)
    {
        if (string.IsNullOrEmpty(interactString)) {
            interactString = LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Action_Interact");
        }

        return interactString;
    }

    public virtual bool IsAvaliableToEnter(PlayerController playerController)
    {
        // Available only when this player is not already in the dialog and the mission
        // requirements still pass.
        return !playingDialogControllers.Contains(playerController) && MeetsRequirements(playerController);
    }

    public virtual bool IsInteractKeyDisplayed(PlayerController playerController)
    {
        return true;
    }

    /// <summary>
    /// Returns false when there is no SaveGameManager or no save mission data. Every
    /// completed-mission GUID must be completed; active-mission checks are skipped, and so pass,
    /// when no WorldMissionManager exists. A null array counts as no requirement, e.g. both arrays
    /// null gives true.
    /// </summary>
    public bool MeetsRequirements(PlayerController playerController)
    {
        if (SaveGameManager.Instance) {
            SaveMissionData saveMissionData = SaveGameManager.Instance.GetSaveMissionData();
            if (saveMissionData != null) {
                if (requiredMissionsCompleted != null) {
                    for (int i = 0; i < requiredMissionsCompleted.Length; i++) {
                        if (!saveMissionData.IsCompleted(Guid.Parse(requiredMissionsCompleted[i]))) {
                            return false;
                        }
                    }
                }

                if (requiredMissionsActive != null) {
                    WorldMissionManager worldMissionManager = UnitySingleton<WorldMissionManager>.Instance;
                    if (worldMissionManager) {
                        for (int i = 0; i < requiredMissionsActive.Length; i++) {
                            if (!worldMissionManager.IsMissionActive(Guid.Parse(requiredMissionsActive[i]))) {
                                return false;
                            }
                        }
                    }
                }

                return true;
            }
        }
        
        return false;
    }

    public int GetOrderID()
    {
        return orderID;
    }

    #endregion
}
