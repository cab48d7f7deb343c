/*
 * Turns the local driver's throttle and steering axes into a VehicleHoverCraftInput and queues it,
 * adding the vehicle camera's yaw when a camera exists. The Rewired action IDs are resolved once,
 * lazily, on the first HandleInput that finds a Rewired player. They are stored in static fields
 * shared by all instances. The bUseTriggers setting chooses which of two throttle actions feeds
 * acceleration.
 */
using System;
using HawkNetworking;
using Rewired;
using UnityEngine;

[Serializable]
public struct VehicleHoverCraftInput : IInput, IHawkMessage
{
	public float acceleration;
	public float horizontal;
	public float yCameraAngle;

	// IInput
	public void ResetInput()
	{
		// Clears the movement axes; yCameraAngle keeps its last value.
		acceleration = 0;
		horizontal = 0;
	}

	// IHawkMessage
	public void Deserialize(HawkNetReader reader)
	{
		acceleration = reader.ReadCompressedSingleInput();
		horizontal = reader.ReadCompressedSingleInput();
		yCameraAngle = reader.ReadCompressedAngle();
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.WriteCompressedInput(acceleration);
		writer.WriteCompressedInput(horizontal);
		writer.WriteCompressedAngle(yCameraAngle);
	}
}


/** Handles vehicle input for HoverCraft */
public class PlayerHoverCraftInput : PlayerVehicleInput<VehicleHoverCraftInput>
{
	// Whether we use the gamepad triggers to accelerate/deaccelerate
	[Tooltip("Whether we use the gamepad triggers to accelerate/deaccelerate")]
	[SerializeField]
	private bool bUseTriggers = true;

	/// <summary>
	/// These fields are static, so InputSetup looks the actions up once for all hovercraft
	/// instances rather than once each.
	/// </summary>
	private static bool bRewired_Input_Setup = false;
	private static int Rewired_Acceleration_id = 0;
	private static int Rewired_Acceleration_Alt_id = 0;
	private static int Rewired_SteerAxis_id = 0;

	private void InputSetup()
	{
		if(bRewired_Input_Setup)
		{
			return;
		}

		bRewired_Input_Setup = true;

		Rewired_Acceleration_id = ReInput.mapping.GetActionId("Acceleration");
		Rewired_Acceleration_Alt_id = ReInput.mapping.GetActionId("Acceleration_Alt");
		Rewired_SteerAxis_id = ReInput.mapping.GetActionId("SteerAxis");
	}

	protected override void HandleInput()
	{
		if (!IsNetworkReady())
			return;

		PlayerController driverController = GetDriverController();
		if (driverController != null &&
			driverController.IsLocal())
		{
			PlayerControllerInputManager localPlayerControllerInputManager = driverController.GetPlayerControllerInputManager();
			if (localPlayerControllerInputManager != null)
			{
				Player player = localPlayerControllerInputManager.GetRewiredPlayer();
				if (player != null)
				{
					// Reached only once a Rewired player exists; until then the IDs stay 0.
					InputSetup();

				    var input = new VehicleHoverCraftInput();
					input.acceleration = bUseTriggers ? player.GetAxis(Rewired_Acceleration_id) : player.GetAxis(Rewired_Acceleration_Alt_id);
					input.horizontal = player.GetAxis(Rewired_SteerAxis_id);

					// When no CameraFocusVehicle is found the input is still queued, with
					// yCameraAngle left at 0.
					CameraFocusVehicle cameraFocus = GetCameraFocus() as CameraFocusVehicle;
					if(cameraFocus)
					{
						input.yCameraAngle = cameraFocus.GetRotationEulers().y;
					}

					EnqueueInput(input);
				}
			}
		}
	}
}
