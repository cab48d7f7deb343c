/*
 * Reads the local driver's Acceleration and SteerAxis axes into a BumperCarInput and queues it. It
 * returns early with nothing queued when there is no local driver, input manager or Rewired
 * player. The struct carries just those two values, written and read back in the same order over
 * the Hawk network stream.
 */
using HawkNetworking;
using Rewired;
using UnityEngine;

public struct BumperCarInput : IHawkMessage, IInput
{
	// Movement
	public float acceleration;
	public float steering;
	
	// IInput
	public void ResetInput()
	{
		acceleration = 0;
		steering = 0;
	}
	
	// IHawkMessage
	public void Deserialize(HawkNetReader reader)
	{
		acceleration = reader.ReadCompressedSingleInput();
		steering = reader.ReadCompressedSingleInput();
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.WriteCompressedInput(acceleration);
		writer.WriteCompressedInput(steering);
	}
}

public class PlayerBumperCarInput : PlayerVehicleInput<BumperCarInput>
{
	protected override void HandleInput()
	{
		PlayerController driverController = GetDriverController();
		if (!driverController || !driverController.IsLocal())
			return;

		PlayerControllerInputManager localPlayerControllerInputManager = driverController.GetPlayerControllerInputManager();
		if (!localPlayerControllerInputManager)
			return;

		Player player = localPlayerControllerInputManager.GetRewiredPlayer();
		if (player == null)
			return;
			
		// For this struct, new and default both give the same all-zero value.
		var latestInput = new BumperCarInput();
		latestInput.acceleration = player.GetAxis("Acceleration");
		latestInput.steering = player.GetAxis("SteerAxis");
		EnqueueInput(latestInput);
	}
}
