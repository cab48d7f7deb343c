/*
 * Samples the local driver's Acceleration axis and the pitch and yaw of the plane's child
 * CameraFocusVehicle, and queues them as a PlaneInput each time HandleInput runs. Nothing is
 * queued until the network is ready and the driver is local. A player character, an input manager,
 * the cached camera focus and a Rewired player must also all exist. The three fields are written
 * and read in the same order over the network.
 */
using HawkNetworking;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;

public struct PlaneInput : IInput, IHawkMessage
{
	public float acceleration;
	public float xRotationAngle;
	public float yRotationAngle;

	// IHawkMessage
	public void Deserialize(HawkNetReader reader)
	{
		acceleration = reader.ReadCompressedSingleInput();
		xRotationAngle = reader.ReadCompressedAngle();
		yRotationAngle = reader.ReadCompressedAngle();
	}

	// IInput
	public void ResetInput()
	{
		// Only acceleration is cleared; both angles keep their last values.
		acceleration = 0;
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.WriteCompressedInput(acceleration);
		writer.WriteCompressedAngle(xRotationAngle);
		writer.WriteCompressedAngle(yRotationAngle);
	}
}

/** Handles vehicle input for Plane */
[DisallowMultipleComponent]
public class PlayerPlaneInput : PlayerVehicleInput<PlaneInput>
{
	CameraFocusVehicle cameraFocus;
	
	protected override void Start()
	{
		base.Start();
		// Looked up once in Start; if none is found, HandleInput never queues input.
		cameraFocus = this.GetComponentInChildren<CameraFocusVehicle>();
	}

	protected override void HandleInput()
	{
		if (!IsNetworkReady())
			return;

		PlayerController driverController = GetDriverController();
		if (driverController && driverController.IsLocal())
		{
			PlayerControllerInputManager localPlayerControllerInputManager = driverController.GetPlayerControllerInputManager();

			if (driverController.GetPlayerCharacter() && localPlayerControllerInputManager  && cameraFocus)
			{
				Player player = localPlayerControllerInputManager.GetRewiredPlayer();
                if (player != null)
                {
					var latestInput = default(PlaneInput);
					latestInput.acceleration = player.GetAxis("Acceleration");
					latestInput.xRotationAngle = cameraFocus.GetRotationEulers().x;
					latestInput.yRotationAngle = cameraFocus.GetRotationEulers().y;
					EnqueueInput(latestInput);
				}
			}
		}
	}
    
}
