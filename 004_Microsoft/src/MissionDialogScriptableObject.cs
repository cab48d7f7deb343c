/*
 * Plays a sequence of mission dialog lines on the mission canvases of the given local players.
 * PlayDialogLocally first waits while any canvas is still showing a dialog. For each entry in
 * dialogDatas it shows the line on every player, optionally runs the playedDialogIndex coroutine,
 * waits for a next request and pauses briefly; after the last entry it hides the dialog. The list
 * helpers fan out to per-controller helpers, which walk controller, player UI and mission canvas
 * and fall back to fixed results when any is missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

[CreateAssetMenu(fileName = "MissionDialogData", menuName = "ScriptableObjects/Dialog/MissionDialogData", order = 1)]
public class MissionDialogScriptableObject : MissionDialogBaseScriptableObject
{
    // Cached as to not GC alloc everytime the dialog is updated but not shown (continued)
    private static WaitForSeconds ShortWait = new WaitForSeconds(0.1f);

    [SerializeField]
    private MissionDialogData[] dialogDatas;

    /// <summary>
    /// Show dialogs to players locally
    /// </summary>
    /// <param name="localControllers">The local player controllers that we're controlling the dialog for</param>
    /// <param name="playedDialogIndex">The dialog index that was played previously and the associated local controllers</param>
    public IEnumerator PlayDialogLocally(List<PlayerController> localControllers, Func<int, List<PlayerController>, IEnumerator> playedDialogIndex = null)
    {
        // A null list ends the coroutine at once. A null or empty dialogDatas ends it after the
        // wait below, without touching the canvases.
        if (localControllers == null)
            yield break;

        // Waits until no canvas is still showing a dialog, so this sequence does not start on top
        // of one already on screen.
        while (IsPlayingDialog(localControllers))
            yield return null;

       if (dialogDatas != null && dialogDatas.Length > 0)
       {
           int dialogIndex = 0;
           while (dialogIndex < dialogDatas.Length)
           {
               ShowDialog(localControllers, dialogDatas[dialogIndex]);

               if (playedDialogIndex != null)
               {
                   // The callback's coroutine runs to completion before the next request is
                   // awaited, so it can act while line dialogIndex is shown.
                   yield return playedDialogIndex.Invoke(dialogIndex, localControllers);
               }

               dialogIndex++;

               // One player asking for the next line advances it for every player in the list.
               yield return new WaitUntil(delegate { return NextDialog(localControllers); });
               yield return ShortWait;
           }

           // The dialog is hidden only once, after the last line.
           HideDialog(localControllers);
           yield return ShortWait;
       }   
   }

    private void ShowDialog(List<PlayerController> playerControllers, MissionDialogData dialogData)
    {
        for (int i = 0; i < playerControllers.Count; i++)
            ShowDialog(playerControllers[i], dialogData);
    }

    private void HideDialog(List<PlayerController> playerControllers)
    {
        for (int i = 0; i < playerControllers.Count; i++)
            HideDialog(playerControllers[i]);
    }

    private bool NextDialog(List<PlayerController> playerControllers)
    {
        for (int i = 0; i < playerControllers.Count; i++)
        {
            if (NextDialog(playerControllers[i]))
                return true;
        }

        return false;
    }

    private bool IsPlayingDialog(List<PlayerController> playerControllers)
    {
        for (int i = 0; i < playerControllers.Count; i++)
        {
            if (IsPlayingDialog(playerControllers[i]))
                return true;
        }

        return false;
    }

    private void ShowDialog(PlayerController playerController, MissionDialogData dialogData)
    {
        if (playerController)
        {
            var playerBasedUI = playerController.GetPlayerBasedUI();

            if (playerBasedUI)
            {
                var playerBasedMissionCanvas = playerBasedUI.GetUIMissionCanvas();
                if (playerBasedMissionCanvas)
                {
                    playerBasedMissionCanvas.ShowMissionDialog(dialogData);
                }
            }
        }
    }

    private void HideDialog(PlayerController playerController)
    {
        if (playerController)
        {
            var playerBasedUI = playerController.GetPlayerBasedUI();

            if (playerBasedUI)
            {
                var playerBasedMissionCanvas = playerBasedUI.GetUIMissionCanvas();
                if (playerBasedMissionCanvas)
                {
                    playerBasedMissionCanvas.HideMissionDialog();
                }
            }
        }
    }
     
    /// <summary>
    /// Counts as a request when the controller, UI or canvas is missing, so a player without a
    /// canvas does not hold up the WaitUntil in PlayDialogLocally.
    /// </summary>
    private bool NextDialog(PlayerController playerController)
    {
        if (playerController)
        {
            var playerBasedUI = playerController.GetPlayerBasedUI();

            if (playerBasedUI)
            {
                var playerBasedMissionCanvas = playerBasedUI.GetUIMissionCanvas();
                if (playerBasedMissionCanvas)
                {
                    return playerBasedMissionCanvas.HasRequestedNextMissionDialog();
                }
            }
        }

        return true;
    }

   /// <summary>
   /// Unlike NextDialog, a missing controller, UI or canvas counts as not showing, so it never
   /// blocks the initial wait.
   /// </summary>
   private bool IsPlayingDialog(PlayerController playerController)
   {
       if (playerController)
       {
           var playerBasedUI = playerController.GetPlayerBasedUI();

           if (playerBasedUI)
           {
               var playerBasedMissionCanvas = playerBasedUI.GetUIMissionCanvas();
               if (playerBasedMissionCanvas)
               {
                   return playerBasedMissionCanvas.IsShowingDialog();
               }
           }
       }

       return false;
   }

   /// <summary>
   /// Turns gameplay input on or off for each non-null controller that has an input manager,
   /// passing this asset to the manager's calls.
   /// </summary>
   private void SetPlayerInputEnabled(bool bEnabled, List<PlayerController> playerControllers)
   {
       for (int i = 0; i < playerControllers.Count; i++)
       {
           if (playerControllers[i])
           {
               var playerControllerInputManager = playerControllers[i].GetPlayerControllerInputManager();
               if (playerControllerInputManager)
               {
                   if (bEnabled)
                       playerControllerInputManager.EnableGameplayInput(this);
                   else
                       playerControllerInputManager.DisableGameplayInput(this);
               }
           }
       }
   }

   public MissionDialogData[] GetDialogDatas()
   {
       return dialogDatas;
    }
}
