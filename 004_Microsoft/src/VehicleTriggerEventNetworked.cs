/*
 * On the server, each entered or exited event adds or removes the vehicle's network ID in
 * networkedData and restarts a one-frame-delayed send, so several changes in one frame go out as a
 * single RPC carrying the full list. Clients compare each received list with previousEnteredLocal
 * and fire exited for IDs that disappeared and entered for new ones. On the wire the list is a
 * byte count followed by one uint32 per ID.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class VehicleTriggerEventNetworkedData : IHawkMessage
{
	public List<uint> enteredVehicles = new List<uint>();

	public void Deserialize(HawkNetReader reader)
	{
		// The count is one byte, so a list is read as 0 to 255 IDs.
		byte count = reader.ReadByte();

		// Growing the capacity before Clear lets the following Adds run without reallocating.
		if (enteredVehicles.Capacity < count)
		{
			enteredVehicles.Capacity = count;
		}

		enteredVehicles.Clear();

		for (int i = 0; i < count; i++)
		{
			uint pvNetworkId = reader.ReadUInt32();
			enteredVehicles.Add(pvNetworkId);
		}
	}

	public void Serialize(HawkNetWriter writer)
	{
		byte count = (byte)enteredVehicles.Count;

		writer.Write(count);
		for (int i = 0; i < count; i++)
		{
			writer.Write(enteredVehicles[i]);
		}
	}
}

public class VehicleTriggerEventNetworked : VehicleTriggerEvent, IHawkNetworkSubBehaviour
{
	private byte RPC_CLIENT_TRIGGER_DATA_UPDATED;
	private VehicleTriggerEventNetworkedData networkedData = new VehicleTriggerEventNetworkedData();

	private HawkNetworkObject networkObject;
	private Coroutine serverSendTriggerDataDelayCoroutine = null;
	private List<uint> previousEnteredLocal= new List<uint>();

	public void RegisterRPCs(HawkNetworkObject networkObject)
	{
		RPC_CLIENT_TRIGGER_DATA_UPDATED = networkObject.RegisterRPC(ClientOnTriggerDataUpdated);
	}

	public void NetworkStart(HawkNetworkObject networkObject)
	{
		this.networkObject = networkObject;
	}

	public void NetworkPost(HawkNetworkObject networkObject)
	{ }

	protected override void OnVehicleEntered(PlayerVehicle playerVehicle)
	{
		base.OnVehicleEntered(playerVehicle);
		networkedData.enteredVehicles.Add(playerVehicle.networkObject.GetNetworkID());

		if (serverSendTriggerDataDelayCoroutine != null)
		{
			StopCoroutine(serverSendTriggerDataDelayCoroutine);
		}
		serverSendTriggerDataDelayCoroutine = StartCoroutine(ServerSendTriggerDataDelay());
	}

	protected override void OnVehicleExited(PlayerVehicle playerVehicle)
	{
		base.OnVehicleExited(playerVehicle);
		// The Unity null check skips the network update once this component has been destroyed.
		if (this)
		{
			networkedData.enteredVehicles.Remove(playerVehicle.networkObject.GetNetworkID());

			if (serverSendTriggerDataDelayCoroutine != null)
			{
				StopCoroutine(serverSendTriggerDataDelayCoroutine);
			}
			serverSendTriggerDataDelayCoroutine = StartCoroutine(ServerSendTriggerDataDelay());
		}
	}

	private IEnumerator ServerSendTriggerDataDelay()
	{
		// Waiting one frame lets further enters and exits in the same frame restart the coroutine,
		// so only one RPC is sent.
		yield return null;
		networkObject.SendRPC(RPC_CLIENT_TRIGGER_DATA_UPDATED, true, RPCRecievers.All, networkedData.SerializeNonAlloc());
	}

    private void OnLocalVehicleEntered_NonServer(PlayerVehicle playerVehicle)
    {
        playerVehicle.onDestroy.AddCallback(OnVehicleDestroyed_NonServer);
		enteredVehicles.Add(playerVehicle);
        if (enteredVehicles.Count == 1)
        {
            onFirstVehicleEntered?.Invoke(playerVehicle);
        }

        onVehicleEntered?.Invoke(playerVehicle);
    }

	private void OnLocalVehicleExited_NonServer(PlayerVehicle playerVehicle)
	{
		playerVehicle.onDestroy.RemoveCallback(OnVehicleDestroyed_NonServer);
		// Remove returns false for a vehicle that is not listed, so exit events fire only once.
		if(enteredVehicles.Remove(playerVehicle))
		{
			if (enteredVehicles.Count == 0)
			{
				onLastVehicleExited?.Invoke(playerVehicle);
			}

			onVehicleExited?.Invoke(playerVehicle);
		}
	}

	private void OnVehicleDestroyed_NonServer(HawkNetworkBehaviour networkBehaviour)
	{
		OnLocalVehicleExited_NonServer(networkBehaviour as PlayerVehicle);
	}

	private void ClientOnTriggerDataUpdated(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server already holds this state, so it ignores its own broadcast.
		if(networkObject.IsServer())
		{
			return;
		}

		var data = reader.ReadBytesAndSize();
		networkedData.Deserialize(data);

		// IDs missing from the new list fire exit events for vehicles that can still be found.
		for (int i = 0; i < previousEnteredLocal.Count; i++)
		{
			if (!networkedData.enteredVehicles.Contains(previousEnteredLocal[i]))
			{
				PlayerVehicle previousPV = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<PlayerVehicle>(previousEnteredLocal[i]);
				if (previousPV)
				{
					OnLocalVehicleExited_NonServer(previousPV);
				}
			}
		}

		for (int i = 0; i < networkedData.enteredVehicles.Count; i++)
		{
			if (!previousEnteredLocal.Contains(networkedData.enteredVehicles[i]))
			{
				// New IDs are resolved through NetworkCoroutine's wait helper, and the entered
				// events fire only when it returns a live vehicle.
				NetworkCoroutine.Instance.StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<PlayerVehicle>(networkedData.enteredVehicles[i], (v) =>
				{
					if(v)
					OnLocalVehicleEntered_NonServer(v);
				}));
			}
		}

		// Keeps the received list as the baseline for the next comparison.
		previousEnteredLocal.Clear();
		previousEnteredLocal.AddRange(networkedData.enteredVehicles);
	}

	public GameObject GetGameObject()
	{
		return gameObject;
	}
}
