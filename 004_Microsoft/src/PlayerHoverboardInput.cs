/*
 * Collects the local driver's steer and forward axes into a Vector2, adds the jump button and the
 * vehicle camera's yaw, and queues the result as a HoverboardInput. Start caches the child
 * CameraFocusVehicle. The first instance to start also looks up the three Rewired action IDs and
 * stores them in statics shared by every instance; HandleInput reads those IDs, so it depends on
 * that Start. The message writes both axes, then the yaw, then the jump flag, and Deserialize
 * reads them back in that order.
 */
using HawkNetworking;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;

public struct HoverboardInput : IInput, IHawkMessage
{
	public Vector2 movement;
    public float cameraYAngle;
	public bool bJump;

	// IInput
	public void ResetInput()
	{
		// Resets movement and jump; cameraYAngle is kept.
		movement = Vector2.zero;
		bJump = false;
	}

	// IHawkMessage
	public void Deserialize(HawkNetReader reader)
	{
		movement.x = reader.ReadCompressedSingleInput();
		movement.y = reader.ReadCompressedSingleInput();
		cameraYAngle = reader.ReadCompressedAngle();

		bJump = reader.ReadBoolean();
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.WriteCompressedInput(movement.x);
		writer.WriteCompressedInput(movement.y);
		writer.WriteCompressedAngle(cameraYAngle);

		writer.Write(bJump);
	}
}

/** Handles vehicle input for HoverBoard */
public class PlayerHoverboardInput : PlayerVehicleInput<HoverboardInput>
{
	// Input
	// Initialized on startup
	private static int Rewired_Acceleration_ID = 0;
	private static int Rewired_SteerAxis_ID = 0;
	private static int Rewired_Jump_ID = 0;
	private static bool Rewired_Setup = false;

	CameraFocusVehicle cameraFocus;
	
	protected override void Start()
	{
		base.Start();
		cameraFocus = this.GetComponentInChildren<CameraFocusVehicle>();

		// Input Initialization
		if(!Rewired_Setup)
		{
			Rewired_Setup = true;
			Rewired_Acceleration_ID = ReInput.mapping.GetActionId("Vertical");
			Rewired_SteerAxis_ID = ReInput.mapping.GetActionId("SteerAxis");
			Rewired_Jump_ID = ReInput.mapping.GetActionId("Jump");
		}
	}

	protected override void HandleInput()
	{
		PlayerController driverController = GetDriverController();
		if (driverController && driverController.IsLocal())
		{
			PlayerControllerInputManager localPlayerControllerInputManager = driverController.GetPlayerControllerInputManager();
			if (localPlayerControllerInputManager)
			{
				Player player = localPlayerControllerInputManager.GetRewiredPlayer();
				if (player != null)
				{
					var latestInput = default(HoverboardInput);
				    // x holds steering and y holds forward throttle: a SteerAxis of 1 and a
				    // Vertical of 0.5 give (1, 0.5).
				    latestInput.movement.x = player.GetAxis(Rewired_SteerAxis_ID);
				    latestInput.movement.y = player.GetAxis(Rewired_Acceleration_ID);
					latestInput.bJump = player.GetButton(Rewired_Jump_ID);

                    // Without a camera focus the yaw stays 0, but the input is still queued.
                    if (cameraFocus)
                    {
                        latestInput.cameraYAngle = cameraFocus.GetRotationEulers().y;
                    }

					EnqueueInput(latestInput);
				}
			}
		}
	}
}
