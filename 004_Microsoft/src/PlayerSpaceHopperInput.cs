/*
 * Reads the local driver's Vertical and SteerAxis axes, the Handbrake button and the space hopper
 * camera's yaw into a SpaceHopperInput and queues it. Start casts the vehicle found by the base
 * class to PlayerSpaceHopper. HandleInput asks that vehicle for its camera focus, and without that
 * camera nothing is queued. On the wire the two axes come first, then the yaw, then the jump flag.
 */
using HawkNetworking;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;

public struct SpaceHopperInput : IInput, IHawkMessage
{
	public float horizontal;
	public float vertical;

    public float cameraY;

    public bool bJump;

    // IInput
	public void ResetInput()
	{
		// Clears the two axes; cameraY and bJump keep their values.
		horizontal = 0;
		vertical = 0;
	}

	// IHawkMessage
	public void Deserialize(HawkNetReader reader)
	{
        horizontal = reader.ReadCompressedSingleInput();
        vertical = reader.ReadCompressedSingleInput();
        cameraY = reader.ReadCompressedAngle();

        bJump = reader.ReadBoolean();
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.WriteCompressedInput(horizontal);
		writer.WriteCompressedInput(vertical);
		writer.WriteCompressedAngle(cameraY);

        writer.Write(bJump);
    }
}

/** Handles vehicle input for Space Hopper */
public class PlayerSpaceHopperInput : PlayerVehicleInput<SpaceHopperInput>
{
	PlayerSpaceHopper spaceHopper;
	protected override void Start()
	{
		base.Start();
		// The cast gives null when the base class found no vehicle or when the vehicle is not a
		// PlayerSpaceHopper.
		spaceHopper = playerVehicle as PlayerSpaceHopper;
	}

	protected override void HandleInput()
	{
		if (!GetDriverController())
			return;

		PlayerController driverController = GetDriverController();
		if (driverController && driverController.IsLocal())
		{
			PlayerControllerInputManager localPlayerControllerInputManager = driverController.GetPlayerControllerInputManager();
			if (localPlayerControllerInputManager)
			{
				Player player = localPlayerControllerInputManager.GetRewiredPlayer();
				if (player != null)
				{
					CameraFocusVehicle cameraFocus = spaceHopper.GetCameraFocus();
					if (cameraFocus)
					{
						float accelerationInput = player.GetAxis("Vertical");
						float horizontalInput = player.GetAxis("SteerAxis");
						var latestInput = default(SpaceHopperInput);

						latestInput.vertical = accelerationInput;
						latestInput.horizontal = horizontalInput;
						latestInput.cameraY = cameraFocus.GetRotationEulers().y;
                        // The jump flag is driven by the Handbrake action.
                        latestInput.bJump = player.GetButton("Handbrake");
						EnqueueInput(latestInput);
					}
				}
			}
		}
	}
}
