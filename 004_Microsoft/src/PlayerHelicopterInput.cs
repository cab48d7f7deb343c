/*
 * Packs the local driver's throttle, height and side axes with the vehicle camera's pitch and yaw
 * into a HelicopterInput and queues it each time HandleInput runs. The call gives up silently
 * unless actionEnterExitInteract is set and the driver is local. The driver's current camera focus
 * must be a CameraFocusVehicle, and the driver must have a player character, an input manager, a
 * gameplay camera and a Rewired player. The five fields cross the network in a fixed order that
 * Serialize and Deserialize share.
 */
using HawkNetworking;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;

public struct HelicopterInput : IInput, IHawkMessage
{
	public float acceleration;
	public float xRotationAngle;
	public float yRotationAngle;
	
	public float sideInput;
	public float heightInput;
	
	// IInput
	public void ResetInput()
	{
		// Clears the three axes but leaves both camera angles untouched.
		acceleration = 0;
		sideInput = 0;
		heightInput = 0;
	}
	
	// IHawkMessage
	public void Deserialize(HawkNetReader reader)
	{
		acceleration = reader.ReadCompressedSingleInput();
		xRotationAngle = reader.ReadCompressedAngle();
		yRotationAngle = reader.ReadCompressedAngle();
		sideInput = reader.ReadCompressedSingleInput();
		heightInput = reader.ReadCompressedSingleInput();
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.WriteCompressedInput(acceleration);
		writer.WriteCompressedAngle(xRotationAngle);
		writer.WriteCompressedAngle(yRotationAngle);
		writer.WriteCompressedInput(sideInput);
		writer.WriteCompressedInput(heightInput);
	}
}

/** Handles vehicle input for Helicopter */
[DisallowMultipleComponent]
public class PlayerHelicopterInput : PlayerVehicleInput<HelicopterInput>
{
	protected override void Start()
	{
		base.Start();
	}

	protected override void HandleInput()
	{
		if(!actionEnterExitInteract)
		{
			return;
		}

		PlayerController driver = GetDriverController();
		if (driver && driver.IsLocal())
		{
			CameraFocusVehicle camera = driver.GetCurrentCameraFocus() as CameraFocusVehicle;

			if (camera)
			{
				PlayerControllerInputManager localPlayerControllerInputManager = driver.GetPlayerControllerInputManager();

				PlayerCharacter character = driver.GetPlayerCharacter();
				if (character && localPlayerControllerInputManager && character.GetGameplayCamera())
				{
					Player player = localPlayerControllerInputManager.GetRewiredPlayer();
					if (player != null)
					{
						var latestInput = default(HelicopterInput);
						latestInput.acceleration = player.GetAxis("Vertical");
						latestInput.heightInput = player.GetAxis("VehicleHeight");
						// sideInput is read from the SteerAxis action.
						latestInput.sideInput = player.GetAxis("SteerAxis");
						latestInput.xRotationAngle = camera.GetRotationEulers().x;
						latestInput.yRotationAngle = camera.GetRotationEulers().y;
						EnqueueInput(latestInput);
					}
				}
			}
		}
	}
}
