/*
 * Gathers the local driver's height, forward and sideways axes and the yaw of the UFO's
 * CameraFocusVehicle into a UFOInput and queues it. Start fetches the camera focus from the same
 * GameObject. The first instance to start also resolves the three Rewired action IDs into static
 * fields shared by all instances. HandleInput needs the network to be ready, a local driver with
 * an input manager and a gameplay camera, and the camera focus.
 */
using HawkNetworking;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;

public struct UFOInput : IInput, IHawkMessage
{
	/** Input state that is transferred via network to the server a regular intervals */
	// Acceleration in parent reference frame (float forward/back, float side to side, float up/down)
	public float heightInput;
	public float yRotationAngle;

	public float acceleration;
	public float side;

	// Whether beam is on of off
	public bool bBeamOn;

	// IInput
	public void ResetInput()
	{
		// Clears the three axes; yRotationAngle is kept.
		heightInput = 0;
		acceleration = 0;
		side = 0;
	}

	// IHawkMessage
	public void Deserialize(HawkNetReader reader)
	{
		heightInput = reader.ReadCompressedSingleInput();
		yRotationAngle = reader.ReadCompressedAngle();
		acceleration = reader.ReadCompressedSingleInput();
		side = reader.ReadCompressedSingleInput();
	}

	/// <summary>
	/// Writes height, yaw, forward and side in that order, matching Deserialize.
	/// </summary>
	public void Serialize(HawkNetWriter writer)
	{
		writer.WriteCompressedInput(heightInput);
		writer.WriteCompressedAngle(yRotationAngle);
		writer.WriteCompressedInput(acceleration);
		writer.WriteCompressedInput(side);
	}
}

/** Handles vehicle input for the UFO */
public class PlayerUFOInput : PlayerVehicleInput<UFOInput>
{
	private static bool bInitializeInput = false;
	/// <summary>
	/// These IDs hold 0 until the first Start runs.
	/// </summary>
	private static int Rewired_Height_ID;
	private static int Rewired_Acceleration_ID;
	private static int Rewired_SteerAxis_ID;

	CameraFocusVehicle cameraFocus;
	
	protected override void Start()
	{
		base.Start();
		// GetComponent searches only this GameObject, so a focus on a child object is not found
		// and no input is queued.
		cameraFocus = this.GetComponent<CameraFocusVehicle>();

		// Input Initialization
		if(!bInitializeInput)
		{
			Rewired_Height_ID = ReInput.mapping.GetActionId("VehicleHeight");
			Rewired_Acceleration_ID = ReInput.mapping.GetActionId("Vertical");
			Rewired_SteerAxis_ID = ReInput.mapping.GetActionId("SteerAxis");
			bInitializeInput = true;
		}
	}

	protected override void HandleInput()
	{
		if(!IsNetworkReady())
		    return;

		PlayerController driverController = GetDriverController();
		if (driverController && driverController.IsLocal())
		{
			PlayerControllerInputManager localPlayerControllerInputManager = driverController.GetPlayerControllerInputManager();
			if (localPlayerControllerInputManager && driverController.GetGameplayCamera())
			{
				Player player = localPlayerControllerInputManager.GetRewiredPlayer();
				if (player != null && cameraFocus)
				{
					var latestInput = default(UFOInput);
					latestInput.heightInput = player.GetAxis(Rewired_Height_ID);
					latestInput.yRotationAngle = cameraFocus.GetRotationEulers().y;
					latestInput.acceleration = player.GetAxis(Rewired_Acceleration_ID);
					latestInput.side = player.GetAxis(Rewired_SteerAxis_ID);
					EnqueueInput(latestInput);
				}
			}
		}
	}

}
