/*
 * Each time the input buffer asks for input, builds one PlayerInput from the local owner's Rewired
 * player and the camera focus, then enqueues it. If any link is missing (the controller, a local
 * owner, the input manager or the Rewired player), nothing is queued that call.
 */
using Rewired;
using UnityEngine;

/// <summary>
/// Reads the owning local player's movement, jump, grab, ragdoll and sprint buttons and the
/// angles of the character's camera, and buffers them as the character's input.
/// </summary>
public class PlayerCharacterInput : InputBufferMonoBehaviour<PlayerInput>
{
    private PlayerCharacter playerCharacter;

    private void Awake()
    {
        playerCharacter = GetComponent<PlayerCharacter>();
    }

    protected override void HandleInput()
    {
        if (!playerCharacter)
        {
            return;
        }

        PlayerController playerController = playerCharacter.GetPlayerController();
        if (!playerController || !playerController.IsLocal())
        {
            return;
        }

        PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
        if (!inputManager)
        {
            return;
        }

        Player player = inputManager.GetRewiredPlayer();
        if (player == null)
        {
            return;
        }

        // Starts from default, so fields left unset, such as the camera angles when there is no
        // focus, are zero and false.
        PlayerInput input = default(PlayerInput);
        input.horizontal = player.GetAxis("Horizontal");
        input.vertical = player.GetAxis("Vertical");
        input.bJump = player.GetButton("Jump");
        input.bLeftArmGrab = player.GetButton("LeftArmGrab");
        input.bRightArmGrab = player.GetButton("RightArmGrab");
        input.bRagdoll = player.GetButton("Ragdoll");
        input.bSprint = player.GetButton("Sprint");

        // The camera object is turned into a bool by Unity's implicit existence check.
        input.bGameplayCameraExists = playerCharacter.GetGameplayCamera();
        CameraFocusPlayerCharacter cameraFocus = GetComponent<CameraFocusPlayerCharacter>();
        if (cameraFocus)
        {
            Vector3 rotationEulers = cameraFocus.GetRotationEulers();
            input.xRotationAngle = rotationEulers.x;
            input.yRotationAngle = rotationEulers.y;
            input.bCameraInit = cameraFocus.IsInitialising();
        }
        else
        {
            // Without a camera focus there are no angles to send, so the input also reports no
            // gameplay camera, even if one exists.
            input.bGameplayCameraExists = false;
        }

        EnqueueInput(input);
    }
}
