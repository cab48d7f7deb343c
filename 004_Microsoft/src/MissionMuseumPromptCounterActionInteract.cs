/*
 * Runs a short local cutscene when a player interacts. It marks the player as in a cutscene,
 * blocks gameplay input, shows and locks a prompt counter, hides the minimap and may move the
 * camera. It then plays a mission dialog and undoes each of those steps. The work runs in a
 * coroutine so the camera transition and the dialog can be waited on across frames. This component
 * is passed as the owner to every disable or lock call, so the matching enable or unlock calls
 * release the same claim.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MissionMuseumPromptCounterActionInteract : ActionInteract
{
    [SerializeField]
    private PromptCounterType counterType;
    [SerializeField]
    private MissionDialogScriptableObject missionDialog;
    [SerializeField]
    private CameraFocusTransition cameraFocus;

    /// <summary>
    /// Starts the coroutine and returns at once; the interaction itself finishes over several
    /// frames.
    /// </summary>
    protected override void OnInteract(PlayerController playerController)
    {
        StartCoroutine(InteractEnumerator(playerController));
    }

    private IEnumerator InteractEnumerator(PlayerController playerController)
    {
        if (playerController)
        {
            // A player already in a cutscene is left alone, so a second interaction cannot stack a
            // cutscene or lock input twice.
            if (UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerController))
            {
                yield break;
            }

            UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, playerController, false);

            PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
            if (playerControllerInputManager)
            {
                playerControllerInputManager.DisableGameplayInput(this);
            }

            PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
            if (playerControllerUnlocker)
            {
                playerControllerUnlocker.ShowCounter(counterType);
                playerControllerUnlocker.LockPromptCounter(this);
            }

            playerController.SetMinimapVisible(false);

            if (cameraFocus)
            {
                playerController.SetOwnerCameraFocus(cameraFocus);

                // Waits for the camera transition's own duration, so the dialog starts after the
                // focus has moved.
                yield return new WaitForSeconds(cameraFocus.GetDuration());
            }
        }

        // The dialog call takes a list, so the single interacting player is wrapped in one.
        List<PlayerController> localPlayerControllers = new List<PlayerController>();
        localPlayerControllers.Add(playerController);

        if (missionDialog)
        {
            yield return missionDialog.PlayDialogLocally(localPlayerControllers);
        }

        // Checked again because the player object may be gone after the dialog; the restore steps
        // mirror the setup steps above.
        if (playerController)
        {
            playerController.SetOwnerCameraFocusPlayer();

            PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
            if (playerControllerInputManager)
            {
                playerControllerInputManager.EnableGameplayInput(this);
            }

            PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
            if (playerControllerUnlocker)
            {
                playerControllerUnlocker.UnlockPromptCounter(this);
            }

            playerController.SetMinimapVisible(true);

            UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, playerController);
        }
    }
}
