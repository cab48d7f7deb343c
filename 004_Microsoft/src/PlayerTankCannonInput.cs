/*
 * Produces the tank turret's aim and fire input from three values: the pitch of the driver's
 * vehicle camera, the fire button, and a yaw. The yaw is measured between the line from the camera
 * to the tank and the tank's forward direction. The driver comes from the ActionEnterExitInteract
 * found in NetworkStart, or from the tank's road vehicle when that has none. The Rewired fire
 * action ID is resolved once into a static shared by all instances.
 */
using System;
using HawkNetworking;
using Rewired;
using UnityEngine;

[Serializable]
public struct VehicleTankCannonInput : IInput, IHawkMessage
{
	public float yRotation;
	public float xRotation;
	public bool bShoot;

	/// <summary>
	/// Leaves every field as it is.
	/// </summary>
	public void ResetInput()
	{

	}

	public void Deserialize(HawkNetReader reader)
	{
		xRotation = reader.ReadCompressedAngle();
		yRotation = reader.ReadCompressedAngle();
		bShoot = reader.ReadBoolean();
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.WriteCompressedAngle(xRotation);
		writer.WriteCompressedAngle(yRotation);
		writer.Write(bShoot);
	}
}

public class PlayerTankCannonInput : ActionInteractInputMonoBehaviour<VehicleTankCannonInput>
{
	// Input
	private static bool bRewired_Input_Setup = false;
	private static int Rewired_bShoot_id;

	[SerializeField]
	PlayerVehicleRoad tankRoadVehicle;

	ActionEnterExitInteract actionInteract;

    /// <summary>
    /// This override has an empty body, so the base Start does not run; the interact component is
    /// fetched in NetworkStart instead.
    /// </summary>
    protected override void Start()
	{

	}

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        actionInteract = GetComponent<ActionEnterExitInteract>();
	}

	// Initialize our Rewired input mapping ids
	private void InputSetup()
	{
		if(bRewired_Input_Setup)
		{
			return;
		}

		bRewired_Input_Setup = true;
		Rewired_bShoot_id = ReInput.mapping.GetActionId("VehicleFire");
	}

	protected override void HandleInput()
	{
		if (!IsNetworkReady())
			return;

		InputSetup();

		PlayerController driverController = actionInteract.GetDriverController();
		if(driverController == null)
		{
			driverController = tankRoadVehicle.GetDriverPlayerController();
		}

		if (driverController != null && driverController.IsLocal())
		{
			PlayerControllerInputManager localPlayerControllerInputManager = driverController.GetPlayerControllerInputManager();
			if (localPlayerControllerInputManager != null)
			{
				Player player = localPlayerControllerInputManager.GetRewiredPlayer();
				if (player != null)
				{
					InputSetup();

					VehicleTankCannonInput latestInput = default(VehicleTankCannonInput);

					CameraFocusVehicle cameraFocus = driverController.GetCurrentCameraFocus() as CameraFocusVehicle;
					if (cameraFocus && driverController.GetGameplayCamera())
					{
						// Find forward Y rotation of tank and player camera
						Vector3 diff = tankRoadVehicle.transform.position - driverController.GetGameplayCamera().transform.position;
						// Dropping the height keeps only the horizontal bearing from camera to
						// tank. A camera straight overhead leaves a zero vector and an angle of 0.
						diff.y = 0;

						// Example: with the tank at the origin facing +z and the camera at (-5, 0,
						// 0), diff is (5, 0, 0) and the signed angle is -90 before Clamp0360.
						float angle = Vector3.SignedAngle(diff.normalized, tankRoadVehicle.transform.forward, Vector3.up);
						angle = HawkMathUtils.Clamp0360(angle);

						latestInput.xRotation = cameraFocus.GetRotationEulers().x;
						latestInput.yRotation = angle;
						latestInput.bShoot = player.GetButton(Rewired_bShoot_id);
					}

					// The input is queued even when the camera check fails; in that case both
					// angles are 0 and bShoot is false.
					EnqueueInput(latestInput);
				}
			}
		}
	}
}
