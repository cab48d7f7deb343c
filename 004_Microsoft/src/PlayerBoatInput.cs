/*
 * Defines the boat's two-axis input message and the component that fills it from the local
 * driver's Rewired player each time HandleInput runs. HandleInput stops at the first missing
 * piece: network not ready, no local driver, no input manager or no Rewired player. Otherwise it
 * queues one BoatInput. Deserialize must read the fields in the same order that Serialize writes
 * them.
 */
using HawkNetworking;
using Rewired;
using UnityEngine;

public struct BoatInput : IInput, IHawkMessage
{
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


[DisallowMultipleComponent]
/** Handles vehicle input for Boat */
public class PlayerBoatInput : PlayerVehicleInput<BoatInput>
{
	PlayerBoat playerBoat;
	
	protected override void Start()
	{
		base.Start();
		playerBoat = this.GetComponent<PlayerBoat>();
	}

	protected override void HandleInput()
	{
		if (!IsNetworkReady())
			return;

		PlayerController driverController = playerBoat.GetDriverPlayerController();
		if (!driverController || !driverController.IsLocal())
			return;

		PlayerControllerInputManager localPlayerControllerInputManager = driverController.GetPlayerControllerInputManager();
		if (!localPlayerControllerInputManager)
			return;

		Player player = localPlayerControllerInputManager.GetRewiredPlayer();
		if (player == null)
			return;

		var latestInput = default(BoatInput);
		latestInput.acceleration = player.GetAxis("Acceleration");
		// The steer axis is negated, so a stick pushed right at 0.5 is stored as -0.5.
		latestInput.steering = -player.GetAxis("SteerAxis");
		EnqueueInput(latestInput);
	}
}
