/*
 * Replicates a secret flag for a mine's ambient sound and passes it to the FMOD event as the
 * JobSecret parameter. It hooks the sibling HawkNetworkBehaviour's registerRPCs and networkStart
 * callbacks instead of inheriting from it. The server broadcasts the flag as a buffered RPC, and
 * every caller applies it locally. The stored flag is applied again when the first camera enters
 * the emitter, since the event instance may not have been valid before.
 */
using System;
using FMOD.Studio;
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(WobblySoundEmitter))]
[RequireComponent(typeof(HawkNetworkBehaviour))]
[DisallowMultipleComponent]
public class MineAmbience : MonoBehaviour
{
	private byte RPC_CLIENT_SET_SECRET;

	private HawkNetworkObject networkObject;

	private WobblySoundEmitter soundEmitter;

	private bool bSecret;

	private void Awake()
	{
		HawkNetworkBehaviour hawkNetworkBehaviour = GetComponent<HawkNetworkBehaviour>();
		if (hawkNetworkBehaviour)
		{
			hawkNetworkBehaviour.networkStart.AddCallback(NetworkStart);
			hawkNetworkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
		}
		this.soundEmitter = GetComponent<WobblySoundEmitter>();
		if (this.soundEmitter)
		{
			this.soundEmitter.onFirstCameraEntered += OnFirstCameraEntered;
		}
	}

	private void RegisterRPCs(HawkNetworkObject networkObject)
	{
		this.RPC_CLIENT_SET_SECRET = networkObject.RegisterRPC(ClientSetSecret);
	}

	private void NetworkStart(HawkNetworkObject networkObject)
	{
		this.networkObject = networkObject;
	}

	public void SetSecret(bool bOn)
	{
		if (this.networkObject != null && this.networkObject.IsServer())
		{
			// Callers that are not the server skip the broadcast but still apply the flag locally.
			this.networkObject.SendRPC(this.RPC_CLIENT_SET_SECRET, bClearBuffered: true, RPCRecievers.AllBuffered, bOn);
		}
		this.SetSecret_Internal(bOn);
	}

	private void SetSecret_Internal(bool bOn)
	{
		this.bSecret = bOn;
		if (this.soundEmitter)
		{
			EventInstance eventInstance = this.soundEmitter.GetEventInstance();
			if (eventInstance.isValid())
			{
				// The flag becomes 1 for true and 0 for false.
				eventInstance.setParameterByName("JobSecret", Convert.ToInt32(bOn));
			}
		}
	}

	private void OnFirstCameraEntered(GameplayCamera gameplayCamera)
	{
		this.SetSecret_Internal(this.bSecret);
	}

	private void ClientSetSecret(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server already applied the flag in SetSecret.
		if (!this.networkObject.IsServer())
		{
			this.SetSecret_Internal(reader.ReadBoolean());
		}
	}
}
