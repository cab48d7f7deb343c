/*
 * Turns a force field object on while the BuyableHouseLock is locked and off while it is unlocked.
 * The server applies each change locally and sends a buffered RPC stamped with the network
 * timestep. Clients that join later therefore get the latest state, and older messages are
 * ignored.
 */
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(BuyableHouseLock))]
public class DoorForceField : HawkNetworkBehaviour
{
	[SerializeField]
	private GameObject forceFieldInstance;

	private byte RPC_CLIENT_SET_FORCE_FIELD_ON;

	private ulong previousTimestep = 0;

    //========================================================================================================================
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_SET_FORCE_FIELD_ON = networkObject.RegisterRPC(ClientSetForceFieldOn);
	}

	//========================================================================================================================
	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		BuyableHouseLock lockable = GetComponent<BuyableHouseLock>();
		lockable.onLocked += OnLocked;
		lockable.onUnlocked += OnUnlocked;

		// The events only report later changes, so the current lock state is applied once at
		// start.
		if (lockable.IsLocked())
		{
			OnLocked();
		} else
		{
			OnUnlocked();
		}
	}

	//========================================================================================================================
	private void OnUnlocked()
	{
		SetForceFieldOn(false);
	}

	//========================================================================================================================
	private void OnLocked()
	{
		SetForceFieldOn(true);
	}

	//========================================================================================================================
	private void SetForceFieldOn(bool bOn)
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}

		// Skipping when the object is already in the requested state avoids stacking redundant
		// buffered RPCs.
		if (forceFieldInstance == null || forceFieldInstance.gameObject.activeInHierarchy == bOn)
		{
			return;
		}

		networkObject.SendRPC(RPC_CLIENT_SET_FORCE_FIELD_ON, true, RPCRecievers.AllBuffered, HawkNetworkManager.DefaultInstance.GetTimestep(), bOn);
		SetForceFieldOn_Internal(bOn);
	}

	//========================================================================================================================
	private void SetForceFieldOn_Internal(bool bOn)
	{
		if (forceFieldInstance != null)
		{
			forceFieldInstance.SetActive(bOn);
		}
	}

	//========================================================================================================================
	private void ClientSetForceFieldOn(HawkNetReader reader, HawkRPCInfo info)
	{
		ulong timeStep = reader.ReadUInt64();
		// Only strictly newer messages are applied. A message with the same timestep as the last
		// one applied is ignored and its boolean is left unread. Example: once timestep 120 has
		// been applied, a buffered message from 115 changes nothing.
		if (timeStep > previousTimestep)
		{
			previousTimestep = timeStep;
			bool bOn = reader.ReadBoolean();
			SetForceFieldOn_Internal(bOn);
		}
	}
}
