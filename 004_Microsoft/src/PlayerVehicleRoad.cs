/*
 * Base class for networked road vehicles whose engine and horn state is decided on the server and
 * sent to every peer as buffered RPCs. Clients apply the engine state through the same
 * TurnOnEngine and TurnOffEngine methods the server uses. The engine starts when a driver enters,
 * and stops when the driver leaves, the vehicle is disabled or the component is disabled. Stopping
 * the engine also forces the horn off. Horn messages carry the network timestep, so an older
 * message never overrides a newer one.
 */
using FMODUnity;
using HawkNetworking;
using Rewired;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerVehicleRoad : PlayerVehicleLand, IPlayerVehicleRoadAI
{
	private byte RPC_CLIENT_ENGINE_STATE;
	private byte RPC_CLIENT_HORN_STATE;

	[Header("Settings")]
	[SerializeField]
	private bool bHornToggle;
	[SerializeField]
	[Tooltip("Use to tell the AI system when you are getting close to a node")]
	private Transform overridePivot;
	protected bool bHornOn;
	protected bool bHornReleased;
	protected bool bEngineOn;
	protected Transform pivotTransform;
	/// <summary>
	/// This holds the timestep of the newest horn RPC applied. Messages with a smaller timestep are
	/// ignored.
	/// </summary>
	private ulong hornStateTimestep;

	public HawkAction<bool> onEngineStateChanged = new HawkAction<bool>();
	public HawkAction onEngineOn = new HawkAction();
	public HawkAction onEngineOff = new HawkAction();

	public HawkAction<bool> onHornStateChanged = new HawkAction<bool>();

	protected override void Start()
	{
		base.Start();
		// The pivot reported to the AI falls back to the vehicle's own transform when no override
		// is assigned.
		if (overridePivot) 
		{
			pivotTransform = overridePivot;
		}
		else 
		{
			pivotTransform = transform;
		}
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		TurnOffEngine();
	}


	protected override void Reset()
	{
		base.Reset();

		// In the editor, Reset adds each companion vehicle component that is missing.
		if (!GetComponent<PlayerVehicleRoadLight>())
			gameObject.AddComponent<PlayerVehicleRoadLight>();
		if (!GetComponent<PlayerVehicleRoadInput>())
			gameObject.AddComponent<PlayerVehicleRoadInput>();
		if (!GetComponent<PlayerVehicleRoadMovement>())
			gameObject.AddComponent<PlayerVehicleRoadMovement>();
		if (!GetComponent<PlayerVehicleRoadSound>())
			gameObject.AddComponent<PlayerVehicleRoadSound>();
        if (!GetComponent<PlayerVehicleSensors>())
            gameObject.AddComponent<PlayerVehicleSensors>();
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_ENGINE_STATE = networkObject.RegisterRPC(ClientEngineState);
		RPC_CLIENT_HORN_STATE = networkObject.RegisterRPC(ClientHornState);
	}

	protected override void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
	{
		base.OnPlayerDriverChanged(actionInteract, previousDriver, currentDriver);

		// Only the server decides engine state here. Clients follow through ClientEngineState.
		if (IsServer())
		{
			if (currentDriver)
			{
				TurnOnEngine();
			}
			else 
			{
				TurnOffEngine();
			}
		}
	}

	protected override void SetVehicleEnabled_Internal(bool bEnabled)
	{
		base.SetVehicleEnabled_Internal(bEnabled);

		if (!bEnabled && IsServer())
			TurnOffEngine();
	}

	public void Horn(bool bHornOn, bool bForce = false)
	{
		if (networkObject == null)
			return;
		// Horn state changes only on the server. Client calls return without effect.
		if (!networkObject.IsServer())
			return;

		bool bPreviousState = this.bHornOn;
		if (!bForce)
		{
			// In toggle mode, a release sets bHornReleased, and the next press flips the horn and
			// clears the flag. From a released state, press, hold, release, press turns the horn
			// on and then off. Extra presses while held are ignored.
			if (this.bHornToggle)
			{
				if (!bHornOn)
					bHornReleased = true;
				if (!bHornReleased || !bHornOn)
					return;
				bHornReleased = false;
				this.bHornOn = !this.bHornOn;
			}
			else
			{
				this.bHornOn = bHornOn;
			}
		} 
		else
		{
			this.bHornOn = bHornOn;
		}

		// No RPC is sent when the resulting state is unchanged.
		if (this.bHornOn == bPreviousState)
			return;

		// The argument order, timestep then state, must match the reads in ClientHornState.
		networkObject.SendRPC(RPC_CLIENT_HORN_STATE, true, RPCRecievers.AllBuffered, HawkNetworkManager.DefaultInstance.GetTimestep(), this.bHornOn);
	}

	public void TurnOnEngine(bool bBypassEngineIgnition = false) 
	{
		// The guard also stops ClientEngineState, which runs on the server too, from firing the
		// events and sound a second time when the engine is already on.
		if (bEngineOn)
			return;
		bEngineOn = true;

		PlayerVehicleRoadSound playerVehicleRoadSound = GetComponent<PlayerVehicleRoadSound>();
		if (playerVehicleRoadSound)
			playerVehicleRoadSound.TurnEngineOn(bBypassEngineIgnition);

		onEngineStateChanged?.Invoke(bEngineOn);
		onEngineOn?.Invoke();

		if (IsServer() && networkObject != null)
		{
			// The ignition-bypass flag is sent along so clients start the engine sound the same
			// way.
			networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, RPCRecievers.AllBuffered, true, bBypassEngineIgnition);
		}

		SetVehicleEnabled(true, true);
	}

	private void TurnOffEngine()
	{
		if (!bEngineOn)
			return;
		// bEngineOn is cleared before any callbacks, so a nested TurnOffEngine call returns at the
		// first check.
		bEngineOn = false;
		
		// The horn is forced off with bForce so toggle mode cannot block it. On clients, Horn
		// returns early.
		Horn(false, true);

		PlayerVehicleRoadSound playerVehicleRoadSound = GetComponent<PlayerVehicleRoadSound>();
		if (playerVehicleRoadSound)
		{
			playerVehicleRoadSound.TurnEngineOff();
			playerVehicleRoadSound.SetReverseBeeping(false);
			playerVehicleRoadSound.SetSkidding(false, WobblySurface.General);
		}

		onEngineStateChanged?.Invoke(bEngineOn);
		onEngineOff?.Invoke();

		if (IsServer() && networkObject != null)
		{
			networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, RPCRecievers.AllBuffered, false, false);
		}
		
		SetVehicleEnabled(false, true);
	}

	private void ClientEngineState(HawkNetReader reader, HawkRPCInfo info)
	{
		bool bEngineOn = reader.ReadBoolean();
		bool bEngineIgnition = reader.ReadBoolean();

		if (bEngineOn)
			TurnOnEngine(bEngineIgnition);
		else
			TurnOffEngine();
	}

	private void ClientHornState(HawkNetReader reader, HawkRPCInfo info)
	{
		ulong timeStep = reader.ReadUInt64();
		// An equal timestep is still accepted. A stale message returns before its boolean is read.
		if (hornStateTimestep > timeStep)
			return;
		hornStateTimestep = timeStep;
		bool bHornOn = reader.ReadBoolean();

		onHornStateChanged?.Invoke(bHornOn);

		PlayerVehicleRoadSound playerVehicleRoadSound = GetComponent<PlayerVehicleRoadSound>();
		if (playerVehicleRoadSound)
			playerVehicleRoadSound.Horn(bHornOn);
	}

	public Transform GetPivotTransform()
	{
		return pivotTransform;
	}

	public bool IsEngineOn()
	{
		return bEngineOn;
	}

	public bool IsHornToggle()
	{
		return bHornToggle;
	}

	public bool IsHornOn()
	{
		return bHornOn;
	}
}
