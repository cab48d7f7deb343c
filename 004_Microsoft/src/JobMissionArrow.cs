/*
 * Points a player toward a target. For a local player, the job canvas shows its arrow indicator
 * when a target is given and hides it when the target is null. The CameraArrow singleton, if
 * present, gets the target either way, and null clears it. HideArrow is ShowArrow with a null
 * target, and a job finishing on the client clears the arrow.
 */
using UnityEngine;

public class JobMissionArrow : JobMissionComponent
{
    public void ShowArrow(PlayerController playerController, Transform target)
    {
        if (playerController != null && playerController.IsLocal())
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI) {
                UIPlayerBasedJobCanvas jobCanvas = playerBasedUI.GetUIJobCanvas();
                if (jobCanvas) {
                    UIJobComponentCanvas jobComponentCanvas = jobCanvas.GetUIJobComponentCanvas();
                    if (jobComponentCanvas) {

                        if (target) {
                            jobComponentCanvas.ShowArrow();
                        }
                        else {
                            jobComponentCanvas.HideArrow();
                        }
                    }
                }
            }
        }

        // This runs even when the player is null or not local, because CameraArrow takes the
        // player along with the target.
        if (UnitySingleton<CameraArrow>.Instance) {
            UnitySingleton<CameraArrow>.Instance.SetArrowTarget(playerController, target);
        }
    }

    public void HideArrow(PlayerController playerController)
    {
        ShowArrow(playerController, null);
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);
        HideArrow(playerController);
    }
}
