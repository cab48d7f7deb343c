using HawkNetworking;
using System;

using UnityEngine;

/// <summary>
/// Controller PlayerHotAirBalloon replicates hot air balloon on all clients
/// </summary>
[RequireComponent(typeof(PlayerHotAirBalloonMovement))]
[RequireComponent(typeof(PlayerHotAirBalloonSound))]
[DisallowMultipleComponent]
public class PlayerHotAirBalloon : PlayerVehicleAir
{
	#region Public Fields

	/// <summary>
	/// Called when the engine is turned on
	/// </summary>
	public Action onEngineTurnedOn;

	/// <summary>
	/// Called when the engine is turned off
	/// </summary>
	public Action onEngineTurnedOff;

	#endregion

	#region Private Fields

	/// <summary>
	/// RPC called to setup a driver on all clients
	/// </summary>
	private byte RPC_CLIENT_SET_DRIVER;

	/// <summary>
	/// RPC called to setup engine state on all clients
	/// </summary>
	private byte RPC_CLIENT_ENGINE_STATE;

	private PlayerHotAirBalloonMovement movement;
	private PlayerHotAirBalloonSound sound;

	private PlayerController driverController;
	private bool bEngineOn;

	#endregion

	#region Initialization

	protected override void Awake()
	{
		base.Awake();

		movement = GetComponent<PlayerHotAirBalloonMovement>();
		sound = GetComponent<PlayerHotAirBalloonSound>();
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_SET_DRIVER = networkObject.RegisterRPC(ClientSetDriver);
		RPC_CLIENT_ENGINE_STATE = networkObject.RegisterRPC(ClientEngineState);
	}

	#endregion

	#region Main Methods

	public void TurnEngineOn()
	{
		// Can't turn on something already on
		if (bEngineOn)
		{
			return;
		}
		bEngineOn = true;
		// Listeners run before the sound starts and before the vehicle is enabled.
		onEngineTurnedOn?.Invoke();

		if (sound)
		{
			sound.TurnEngineOn();
		}

		// Server should notify all clients the engine state so client can start and stop their audios
		if (networkObject != null && networkObject.IsServer())
		{
			// With engine state sent to all, the server also gets it back, so ClientEngineState
			// ignores it on the server.
			networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, RPCRecievers.All, true);
		}

		SetVehicleEnabled(true);
	}

	public void TurnEngineOff()
	{
		// Can't turn off something already off
		if (!bEngineOn)
		{
			return;
		}
		bEngineOn = false;
		onEngineTurnedOff?.Invoke();

		if (sound)
		{
			sound.TurnEngineOff();
		}

		// Server should notify all clients the engine state so client can start and stop their audios
		if (networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, RPCRecievers.All, false);
		}

		SetVehicleEnabled(false);
	}

	#endregion

	#region Getter/Setter Methods

	/// <summary>
	/// Gets the movement component of this hot air balloon
	/// </summary>
	/// <returns>The movement component</returns>
	public PlayerHotAirBalloonMovement GetPlayerHotAirBalloonMovement()
	{
		return movement;
	}

	/// <summary>
	/// Sets the driver to this hot air balloon by replication
	/// </summary>
	/// <param name="playerController">The driver</param>
	public void SetBalloonDriver(PlayerController playerController)
	{
		if (networkObject == null)
		{
			return;
		}

		// Only server has authority to set a driver
		if (networkObject.IsServer())
		{
			// The server sets the driver and engine state first, then tells the others; clients
			// never send this.
			SetDriver_Internal(playerController);

			if (playerController)
			{
				TurnEngineOn();
			}
			else
			{
                TurnEngineOff();
            }

			if (playerController != null)
			{
				// The driver is sent by network ID and looked up on each client, so it becomes
				// null if that player is not known there.
				networkObject.SendRPC(RPC_CLIENT_SET_DRIVER, RPCRecievers.Others, true, playerController.networkObject.GetNetworkID());
			}
			else
			{
				networkObject.SendRPC(RPC_CLIENT_SET_DRIVER, RPCRecievers.Others, false);
			}
		}
	}

	private void SetDriver_Internal(PlayerController playerController)
	{
		driverController = playerController;
	}

	/// <summary>
	/// Gets the driver of this controller
	/// </summary>
	/// <returns>The driver</returns>
	public PlayerController GetHotAirDriverController()
	{
		return driverController;
	}

	#endregion

	#region RPC Methods

	private void ClientSetDriver(HawkNetReader reader, HawkRPCInfo info)
	{
		bool bHasDriver = reader.ReadBoolean();
		PlayerController playerController = null;

		if (bHasDriver)
		{
			uint driverRef = reader.ReadUInt32();
			playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(driverRef);
		}

		SetDriver_Internal(playerController);
	}

	private void ClientEngineState(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server already applied this state locally; skipping it keeps the engine from being
		// toggled twice.
		if (networkObject.IsServer())
		{
			return;
		}

		if (reader.ReadBoolean())
		{
			TurnEngineOn();
		}
		else
		{
			TurnEngineOff();
		}
	}

	#endregion
}
