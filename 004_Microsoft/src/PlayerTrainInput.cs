/*
 * Reads the local driver's Acceleration axis and Horn button into a TrainInput and queues it. This
 * happens whenever the driver is local and has both an input manager and a Rewired player. The
 * throttle is sent compressed and the horn as a plain boolean, in the same order on both sides.
 */
using HawkNetworking;
using Rewired;
using UnityEngine;

public struct TrainInput : IInput, IHawkMessage
{
	public float acceleration;
	public bool bHorn;

	// IInput
	public void ResetInput()
	{
		// Clears the throttle only; bHorn keeps its value.
		acceleration = 0;
	}
	
	// IHawkMessage
	public void Deserialize(HawkNetReader reader)
	{
		acceleration = reader.ReadCompressedSingleInput();
		bHorn = reader.ReadBoolean();
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.WriteCompressedInput(acceleration);
		writer.Write(bHorn);
	}
}

/** Handles vehicle input for train */
public class PlayerTrainInput : PlayerVehicleInput<TrainInput>
{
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
					var latestInput = default(TrainInput);
					latestInput.acceleration = player.GetAxis("Acceleration");
					latestInput.bHorn = player.GetButton("Horn");

					EnqueueInput(latestInput);
				}
			}
		}
	}
}
