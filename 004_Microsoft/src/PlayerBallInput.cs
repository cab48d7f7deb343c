/*
 * Samples the local driver's Rewired axes and jump button each time HandleInput runs and queues
 * them as a BallInput, together with the vehicle camera's yaw. Start caches the child
 * CameraFocusVehicle. The first instance to start also resolves the three action names to IDs,
 * which are held in static fields shared by every instance.
 */
using Rewired;
using UnityEngine;

public class PlayerBallInput : PlayerVehicleInput<BallInput>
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
				    float accelerationInput = player.GetAxis(Rewired_Acceleration_ID);
					float horizontalInput = player.GetAxis(Rewired_SteerAxis_ID);
					bool bJump = player.GetButton(Rewired_Jump_ID);
					var latestInput = default(BallInput);
					
					latestInput.horizontal = horizontalInput;
					latestInput.vertical = accelerationInput;
					// Only the camera's yaw goes into the message; its pitch is not sent.
					latestInput.yCamera = cameraFocus.GetRotationEulers().y;
					latestInput.bJump = bJump;
					EnqueueInput(latestInput);
				}
			}
		}
	}
}
