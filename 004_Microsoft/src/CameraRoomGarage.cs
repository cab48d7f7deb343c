/*
 * Look-at room that also freezes the player's interactor while the camera is inside. On setup, it
 * listens for the player entering an action; if one is already entered, it disables interactor
 * input at once and locks that state with this room as the key. On unsetup, it stops listening,
 * releases its lock and turns interactor input back on.
 */
using UnityEngine;

public class CameraRoomGarage : CameraRoomLookAt
{
    public override void SetupRoom(GameplayCamera gameplayCamera)
    {
        base.SetupRoom(gameplayCamera);

        PlayerController playerController = gameplayCamera.GetPlayerController();
        if (playerController)
        {
            PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
            if (playerControllerInteractor)
            {
                // Removed again in UnsetupRoom; the two must stay paired or the handler keeps
                // firing after the room is left.
                playerControllerInteractor.onEnteredAction += OnEnteredAction; 
                
                if (playerControllerInteractor.HasEnteredAction())
                {
                    playerControllerInteractor.SetInteratorInputEnabled(false);
                    playerControllerInteractor.LockInputEnabled(this);
                }
            }
        }
    }

    public override void UnsetupRoom(GameplayCamera gameplayCamera)
    {
        base.UnsetupRoom(gameplayCamera);
        
        PlayerController playerController = gameplayCamera.GetPlayerController();
        if (playerController)
        {
            PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
            if (playerControllerInteractor)
            {
                playerControllerInteractor.onEnteredAction -= OnEnteredAction;
                // The room's lock is released before input is re-enabled.
                playerControllerInteractor.UnlockInputEnabled(this);
                playerControllerInteractor.SetInteratorInputEnabled(true);
            }
        }
    }

    private void OnEnteredAction(PlayerController playerController, IActionEnterExitInteract actionEnterExit)
    {
        // Works on the controller passed by the event. This room's lock is released before input
        // is disabled and taken again afterwards, so the room ends up holding the lock.
        PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
        if (playerControllerInteractor)
        {
            playerControllerInteractor.UnlockInputEnabled(this);
            playerControllerInteractor.SetInteratorInputEnabled(false);
            playerControllerInteractor.LockInputEnabled(this);
        }
    }
}
