using UnityEngine;
using Gameplay.Wobbly.World.Missions;

public class CameraFocusBackToPreMissionState : CameraFocusTransition
{
    protected override void OnFocusCamera(PlayerController playerController)
    {
        base.OnFocusCamera(playerController);
        
        // Focus "CameraFocusPlayer" if null, or if the pre-mission camera focus is the same as this one, revert back to CameraFocusPlayer
        if (playerController)
        {
            CameraFocus preMissionCamera = UnitySingleton<WorldMissionManager>.Instance.GetPreviousCamera(playerController);
            if (!preMissionCamera || preMissionCamera == this)
            {
                playerController.SetOwnerCameraFocusPlayer();
                return;
            }
            playerController.SetOwnerCameraFocus(preMissionCamera, true);
        }
    }
    
    public override void UpdateCamera(GameplayCamera camera)
    {
        
    }
    
    public override float GetDuration()
    {
        return 0.0f;
    }
}
