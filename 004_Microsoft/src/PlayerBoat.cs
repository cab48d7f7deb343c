/*
 * Tracks whether the boat's engine runs and ties it to the driver seat: gaining a driver turns it
 * on, losing one turns it off. Each toggle updates engine sound, enables or disables the vehicle
 * and raises onEngineStateChanged. On the server it also broadcasts the new state so every peer
 * runs the same toggle.
 */
using UnityEngine;
using HawkNetworking;
using System;

[RequireComponent(typeof(PlayerBoatInput))]
[RequireComponent(typeof(PlayerBoatMovement))]
[RequireComponent(typeof(PlayerBoatSound))]
[DisallowMultipleComponent]
public class PlayerBoat : PlayerVehicleSea
{
	private const RPCRecievers CLIENT_ENGINE_STATE_RECIEVER = RPCRecievers.All;

	public Action<bool> onEngineStateChanged;

	protected PlayerBoatInput playerBoatInput;
	protected PlayerBoatMovement playerBoatMovement;
	protected PlayerBoatSound playerBoatSound;

	/// <summary>
	/// Both toggles return early when already in the requested state, so repeated or echoed calls
	/// change nothing.
	/// </summary>
	private bool bEngineOn = false;

    private byte RPC_CLIENT_ENGINE_STATE;

	protected override void Awake()
	{
		base.Awake();

		playerBoatInput = GetComponent<PlayerBoatInput>();
		playerBoatMovement = GetComponent<PlayerBoatMovement>();
		playerBoatSound = GetComponent<PlayerBoatSound>();
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		// TurnEngineOn and TurnEngineOff send with this id, so it must be registered before the
		// server toggles the engine.
		RPC_CLIENT_ENGINE_STATE = networkObject.RegisterRPC(ClientEngineState);
	}

	protected override void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
	{
		base.OnPlayerDriverChanged(actionInteract, previousDriver, currentDriver);

		if (currentDriver)
		{
			TurnEngineOn();
		}
		else
		{
			TurnEngineOff();
		}
	}

	public void TurnEngineOn()
	{
		// Calls made before the network object exists are dropped, not queued.
		if (bEngineOn || networkObject == null)
		{
			return;
		}

		bEngineOn = true;

		if (playerBoatSound)
		{
			playerBoatSound.TurnEngineOn();
		}

		// Only the server sends; clients reach this method through ClientEngineState instead.
		if (networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, CLIENT_ENGINE_STATE_RECIEVER, true);
		}

		SetVehicleEnabled(true, true, false);

		onEngineStateChanged?.Invoke(bEngineOn);
	}

	public void TurnEngineOff()
	{
		if (!bEngineOn || networkObject == null)
		{
			return;
		}

		bEngineOn = false;

		if (playerBoatSound)
		{
			playerBoatSound.TurnEngineOff();
		}

		if (networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, CLIENT_ENGINE_STATE_RECIEVER, false);
		}

		SetVehicleEnabled(false, true, false);

		onEngineStateChanged?.Invoke(bEngineOn);
	}

	private void ClientEngineState(HawkNetReader reader, HawkRPCInfo info)
	{
		// Reads the boolean the server wrote and replays the matching toggle locally.
		if (reader.ReadBoolean())
		{
			TurnEngineOn();
		}
		else
		{
			TurnEngineOff();
		}
	}

	public bool IsEngineOn()
	{
		return bEngineOn;
	}

	public PlayerBoatInput GetPlayerBoatInput()
	{
		return playerBoatInput;
	}

	public PlayerBoatMovement GetPlayerBoatMovement()
	{
		return playerBoatMovement;
	}

	public PlayerBoatSound GetPlayerBoatSound()
	{
		return playerBoatSound;
	}
}
