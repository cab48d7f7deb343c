/*
 * Combines the road-car controls with the vehicle camera's pitch and yaw: VehicleFlyingCarInput
 * wraps a VehicleRoadInput and adds two angles. The component fills it with the static
 * PlayerVehicleRoadInput.FillInput helper. The child CameraFocusVehicle is cached in NetworkStart;
 * when it is missing, the angles stay 0 but the input is still queued. Through IVehicleRoadInput
 * the component also hands out just the road part of its latest input.
 */
using System;
using HawkNetworking;
using Rewired;
using UnityEngine;

[Serializable]
public struct VehicleFlyingCarInput : IInput, IHawkMessage
{
	public VehicleRoadInput roadInput;
	public float xRotationAngle;
	public float yRotationAngle;

	public void ResetInput()
	{
        // Resets only the road part, which turns the handbrake on; the angles are kept.
        roadInput.ResetInput();
	}

	public void Deserialize(HawkNetReader reader)
	{
        // The road fields come first in the stream and the two angles after them, mirroring
        // Serialize.
        roadInput.Deserialize(reader);

		xRotationAngle = reader.ReadCompressedAngle();
		yRotationAngle = reader.ReadCompressedAngle();
	}

	public void Serialize(HawkNetWriter writer)
	{
        roadInput.Serialize(writer);

		writer.WriteCompressedAngle(xRotationAngle);
		writer.WriteCompressedAngle(yRotationAngle);
	}
}

/** Handles vehicle input for Flying Car */
public class PlayerVehicleFlyingCarInput : PlayerVehicleInput<VehicleFlyingCarInput>, IVehicleRoadInput
{
	// Whether we use the gamepad triggers to accelerate/deaccelerate
	[Tooltip("Whether we use the gamepad triggers to accelerate/deaccelerate")]
	[SerializeField]
	private bool bUseTriggers = true;

	CameraFocusVehicle cameraFocus;

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		cameraFocus = this.GetComponentInChildren<CameraFocusVehicle>();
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
                    // bUseTriggers chooses whether throttle comes from the Acceleration or the
                    // Vertical action, as it does for the road car.
                    VehicleRoadInput roadInput = PlayerVehicleRoadInput.FillInput(player, bUseTriggers);

                    var input = new VehicleFlyingCarInput();

                    input.roadInput = roadInput;

					if(cameraFocus)
					{
						input.xRotationAngle = cameraFocus.GetRotationEulers().x;
						input.yRotationAngle = cameraFocus.GetRotationEulers().y;
					}

					EnqueueInput(input);
				}
			}
		}
	}
    
    VehicleRoadInput IVehicleRoadInput.GetLatestInput()
    {
        return GetLatestInput().roadInput;
	}
}
