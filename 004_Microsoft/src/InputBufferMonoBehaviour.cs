/*
 * Samples input at a fixed interval, keeps the latest input snapshot, and sends it from clients to
 * the server as unreliable RPCs. Subclasses implement HandleInput and pass a filled-in struct to
 * EnqueueInput. Controls count as enabled only when both the local flag and the server flag are
 * true. The server broadcasts changes to its flag, tagged with its network timestep, so clients
 * apply only the newest one.
 */
using HawkNetworking;
using System;
using UnityEngine;

public abstract class InputBufferMonoBehaviour<T> : HawkNetworkSubBehaviour, IInputControl where T : struct, IInput
{
	/// <summary>
	/// The interval in seconds is about 1/45 s, so HandleInput runs at most roughly 45 times a
	/// second.
	/// </summary>
	private const float SendInputFrames = 0.022222223f;
	
	public Action onInputEnabled;
	public Action onInputDisabled;
	
	private bool bIsControlsEnabled = true;
	private bool bServerIsControlsEnabled = true;
	
	private byte RPC_SERVER_RECIEVE_INPUT;
	private byte RPC_CLIENT_ENABLE_DISABLE_INPUT;

	private T latestInput = new T();
	private float time;

	private UILoadingCanvas loadingCanvasInstance;

	private ulong serverInputTimestep;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_SERVER_RECIEVE_INPUT = networkObject.RegisterRPC(ServerRecieveInput);
		RPC_CLIENT_ENABLE_DISABLE_INPUT = networkObject.RegisterRPC(ClientEnableDisableInput, RPCValidateMask.Server);
    }
	
	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		loadingCanvasInstance = UnitySingleton<UILoadingCanvas>.Instance;
	}

	protected virtual void Update()
	{
		// time only moves forward once the interval has passed, so the frames in between skip
		// input entirely.
		if (Time.time - time >= SendInputFrames)
		{
			time = Time.time;

			if (IsControlsEnabled() && networkObject != null)
			{
				// The canvas is null until NetworkStart fetches it, so no input is handled before
				// then or while the loading screen is showing.
				if (loadingCanvasInstance && !loadingCanvasInstance.IsShowingLoading())
				{
					HandleInput();
				}
			}
		}
	}

	protected abstract void HandleInput();

	protected void EnqueueInput(T input, bool bOverrideIsControlsEnabled = false)
	{
		if(IsControlsEnabled() || bOverrideIsControlsEnabled)
        {
			latestInput = input;

			// The server already holds the input in latestInput, so only clients send it.
			if(!networkObject.IsServer())
			{
				ClientSendInput(input);
			}
		}
	}

	public T GetLatestInput()
	{
		return latestInput;
	}

    public bool IsControlsEnabled()
    {
		return bIsControlsEnabled && bServerIsControlsEnabled;
    }

	public bool IsNetworkReady()
	{
		return networkObject != null;
	}

	public virtual void EnableControls(PlayerController playerController)
	{
		bIsControlsEnabled = true;

		if (networkObject.IsServer())
		{
			ServerUpdateEnableDisable();
		}
		
		if(onInputEnabled != null)
        {
			onInputEnabled();
        }
	}

	public virtual void DisableControls(PlayerController playerController)
	{
		bIsControlsEnabled = false;

		if (networkObject.IsServer())
		{
			ServerUpdateEnableDisable();
		}
		
		if(onInputDisabled != null)
        {
			onInputDisabled();
        }
	}

	public virtual void ResetControls(PlayerController playerController)
	{
		// Clears the stored struct in place, leaving the rotation angles as they were. The
		// override lets this reset go out even while controls are disabled.
		latestInput.ResetInput();

		EnqueueInput(latestInput, true);
	}

	protected void ClientSendInput(T input)
	{
		if(networkObject.IsServer())
        {
			return;
        }
		
		ArraySegment<byte> serializeOutput = ((IHawkMessage)input).SerializeNonAlloc();

		// Each message carries a full snapshot that the next one replaces, so a lost packet is
		// simply superseded.
		networkObject.SendRPCUnreliable(RPC_SERVER_RECIEVE_INPUT, RPCRecievers.Server, serializeOutput);
	}

    private void ServerUpdateEnableDisable()
    {
        // Repeated Enable or Disable calls with no change in state send nothing.
        if(bServerIsControlsEnabled == bIsControlsEnabled)
        {
			return;
        }

		if(!networkObject.IsServer())
        {
			return;
        }

		bServerIsControlsEnabled = bIsControlsEnabled;

		// The timestep is written before the flag, and ClientEnableDisableInput must read them in
		// that same order.
		networkObject.SendRPC(RPC_CLIENT_ENABLE_DISABLE_INPUT, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), bServerIsControlsEnabled);
	}

	private void ClientEnableDisableInput(HawkNetReader reader, HawkRPCInfo info)
    {
		if(false == info.sender.IsHost)
        {
			return;
        }

        if(networkObject.IsServer())
        {
			return;
        }
		
		ulong timestep = reader.ReadUInt64();

		// Drops equal or older broadcasts. For example, a broadcast with timestep 10 that arrives
		// after one with timestep 12 is ignored.
		if(serverInputTimestep >= timestep)
        {
			return;
        }

		serverInputTimestep = timestep;

        bServerIsControlsEnabled = reader.ReadBoolean();
    }

    // Server only
    private void ServerRecieveInput(HawkNetReader reader, HawkRPCInfo info)
	{
		// We should not be receiving input updates from an uncontrollable object.
		if (IsControlsEnabled())
		{
			var serializeInput = reader.ReadBytesAndSize();

			// The decoded bytes replace the whole snapshot. If controls are disabled on the
			// server, the payload is left unread.
			latestInput = latestInput.Deserialize<T>(serializeInput);
		}
	}
}
