/*
 * Leaves the camera's position alone and turns it toward the player's transform, easing with a
 * slerp factor of 10 times the frame time, about 0.17 at 60 frames per second.
 */
using UnityEngine;

public class CameraRoomLookAtPlayerTransform : CameraRoom
{
    private const float Slerp = 10.0f;
    
    public override void UpdateCamera(GameplayCamera gameplayCamera)
    {
        PlayerController playerController = gameplayCamera.GetPlayerController();

        if (playerController)
        {
            Transform playerTransform = playerController.GetPlayerTransform();

            if (playerTransform)
            {
                Quaternion quat = Quaternion.LookRotation(playerTransform.position - gameplayCamera.transform.position, Vector3.up);
                
                gameplayCamera.transform.rotation = Quaternion.Slerp(gameplayCamera.transform.rotation, quat, Time.deltaTime * Slerp);
            }
        }
    } 
}
