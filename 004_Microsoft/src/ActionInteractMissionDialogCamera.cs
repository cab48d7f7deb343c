/*
 * Extends the mission dialog by moving the owning player's camera to a focus transition before the
 * lines start, waiting for the transition's duration, and returning the camera to the player after
 * the last line.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ActionInteractMissionDialogCamera : ActionInteractMissionDialog
{
    [SerializeField] private CameraFocusTransition cameraFocus;

    protected override IEnumerator OnPrePlayDialog(PlayerController playerController)
    {
        yield return base.OnPrePlayDialog(playerController);

        if (cameraFocus && playerController) {
            playerController.SetOwnerCameraFocus(cameraFocus, true);
            yield return new WaitForSeconds(cameraFocus.GetDuration());
        }
    }

    protected override IEnumerator OnPostPlayedDialog(PlayerController playerController)
    {
        yield return base.OnPostPlayedDialog(playerController);

        if (playerController)
        {
            playerController.SetOwnerCameraFocusPlayer();
        }
    }
}
