/*
 * Builds a BumperBoatInput from the local driver's Vertical and SteerAxis axes plus the vehicle
 * camera's yaw, and queues it each time HandleInput runs. Any missing link ends the call with
 * nothing queued: a local driver, an input manager, a Rewired player, or a camera focus that is a
 * CameraFocusVehicle. On the wire the two movement axes come first and the yaw last, and
 * Deserialize reads them back in that order.
 */
using HawkNetworking;
using Rewired;
using UnityEngine;
using UnityEngine.Assertions;

public struct BumperBoatInput : IInput, IHawkMessage
{
	// Movement
	public float acceleration;
	public float horizontal;

	// Latest camera angle
	public float cameraY;

	// IInput
	public void ResetInput()
	{
		// Clears the movement axes only; cameraY keeps its last value.
		acceleration = 0;
		horizontal = 0;
	}

	// IHawkMessage
	public void Deserialize(HawkNetReader reader)
	{
		acceleration = reader.ReadCompressedSingleInput();
		horizontal = reader.ReadCompressedSingleInput();
		cameraY = reader.ReadCompressedAngle();
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.WriteCompressedInput(acceleration);
		writer.WriteCompressedInput(horizontal);
		writer.WriteCompressedAngle(cameraY);
	}
}

/** Handles input for Bumper Boat vehicle */
public class PlayerBumperBoatInput : PlayerVehicleInput<BumperBoatInput>
{
	protected override void HandleInput()
	{
		PlayerController driverController = GetDriverController();
		if (!driverController ||
				!driverController.IsLocal())
			return;

		PlayerControllerInputManager localPlayerControllerInputManager = driverController.GetPlayerControllerInputManager();
		if (!localPlayerControllerInputManager)
			return;

		Player player = localPlayerControllerInputManager.GetRewiredPlayer();
		if (player == null)
			return;

		CameraFocusVehicle camera = GetCameraFocus() as CameraFocusVehicle;
		if (!camera)
			return;

		var input = default(BumperBoatInput);
		input.acceleration = player.GetAxis("Vertical");
		input.horizontal = player.GetAxis("SteerAxis");
		input.cameraY = camera.GetRotationEulers().y;
		EnqueueInput(input);
	}
}
