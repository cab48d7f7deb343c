/*
 * Shows or hides a row of plank objects according to a 64-bit visibility mask that only the server
 * changes. On the server, SetVisiblePlanks, SetVisible and ResetVisible rewrite the mask, send it
 * to every client as a buffered RPC that replaces the last one, and then apply it locally. Clients
 * apply the mask they receive in ClientUpdatePlanksVisible. Applying the mask toggles each plank,
 * plays a placement sound when any plank is visible, and queues a rebuild of the combined mesh on
 * the main thread. NetworkStart applies the current mask once at spawn.
 */
using System;
using FMODUnity;
using HawkNetworking;
using MeshCombineStudio;
using UnityEngine;

public class LumberPlanksPlacement : HawkNetworkBehaviour
{
	[SerializeField]
	[EventRef]
	private string placementSound = "event:/Impacts/Impacts_Plank";

	/// <summary>
	/// RPC id set in RegisterRPCs; the server-side setters send it, so registration must come
	/// first.
	/// </summary>
	private byte RPC_CLIENT_UPDATE_PLANKS_VISIBLE;

	[SerializeField]
	private GameObject[] plankGameObjects;

	[SerializeField]
	private MeshCombiner meshCombiner;

	/// <summary>
	/// Bit j set means plankGameObjects[j] is active, so at most the first 64 planks can be
	/// represented.
	/// </summary>
	private ulong visibleMask;

	/// <summary>
	/// Cached once in the constructor so every mask update hands MainThreadManager.Run the same
	/// delegate instead of allocating a new one.
	/// </summary>
	private Action updateMeshCombiner;

	public LumberPlanksPlacement()
	{
		this.updateMeshCombiner = new Action(UpdateMeshCombiner);
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		this.RPC_CLIENT_UPDATE_PLANKS_VISIBLE = networkObject.RegisterRPC(ClientUpdatePlanksVisible);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		this.OnVisibleMaskUpdated();
	}

	private void OnVisibleMaskUpdated()
	{
		// The loop bound is clamped to the mask width, e.g. 70 planks gives 64 iterations, and
		// planks from index 64 on keep whatever active state they had.
		for (int i = ((this.plankGameObjects.Length <= 64) ? this.plankGameObjects.Length : 64), j = 0; j < i; j++)
		{
			if (this.plankGameObjects[j])
			{
				// For example j = 3 gives bit value 8, so plank 3 is shown only when the fourth
				// bit of the mask is set.
				ulong plankBit = (ulong)(1L << j);
				this.plankGameObjects[j].SetActive((this.visibleMask & plankBit) != 0L);
			}
		}
		// Any update that leaves at least one plank visible plays the sound, the initial
		// NetworkStart call included, while an empty mask stays silent.
		if (this.visibleMask != 0L)
		{
			RuntimeManager.PlayOneShot(this.placementSound, transform.position);
		}
		// The combined mesh rebuild runs in the main thread's Update and may slip to the next
		// frame.
		MainThreadManager.Run(this.updateMeshCombiner, UpdateMode.Update, bPostponeToNextFrameIfNecessary: true);
	}

	private void UpdateMeshCombiner()
	{
		if (this.meshCombiner)
		{
			// The old combined objects are destroyed before recombining, so the new mesh reflects
			// the planks that were just toggled.
			this.meshCombiner.DestroyCombinedObjects();
			this.meshCombiner.CombineAll();
		}
	}

	private void ClientUpdatePlanksVisible(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server applied the mask before sending it, so it ignores its own RPC.
		if (!this.networkObject.IsServer())
		{
			this.visibleMask = reader.ReadUInt64();
			this.OnVisibleMaskUpdated();
		}
	}

	public void SetVisiblePlanks(int planksVisible)
	{
		if (this.networkObject != null && this.networkObject.IsServer())
		{
			// Builds a mask of the lowest bits, e.g. planksVisible = 3 gives 0b111 = 7 (planks 0,
			// 1 and 2). Zero or a negative count leaves the mask empty.
			this.visibleMask = 0uL;
			for (int i = 0; i < planksVisible; i++)
			{
				this.visibleMask |= (ulong)(1L << i);
			}
			// Clearing the buffer keeps only the latest mask, so a late joiner receives one final
			// state.
			this.networkObject.SendRPC(this.RPC_CLIENT_UPDATE_PLANKS_VISIBLE, bClearBuffered: true, RPCRecievers.AllBuffered, this.visibleMask);
			this.OnVisibleMaskUpdated();
		}
	}

	public void SetVisible(int plankIndex, bool bVisible)
	{
		if (this.networkObject == null || !this.networkObject.IsServer())
		{
			return;
		}
		// Indices outside 0–63 have no bit in the mask, so the call logs an error and changes
		// nothing.
		if (plankIndex < 0 || plankIndex >= 64)
		{
			Debug.LogError("Cannot have more then 64 planks");
			return;
		}
		if (bVisible)
		{
			this.visibleMask |= (ulong)(1L << plankIndex);
		}
		else
		{
			// Clears one bit, e.g. plankIndex 2 ANDs the mask with ~4.
			this.visibleMask &= (ulong)(~(1L << plankIndex));
		}
		this.networkObject.SendRPC(this.RPC_CLIENT_UPDATE_PLANKS_VISIBLE, bClearBuffered: true, RPCRecievers.AllBuffered, this.visibleMask);
		this.OnVisibleMaskUpdated();
	}

	public void ResetVisible()
	{
		if (this.networkObject != null && this.networkObject.IsServer())
		{
			this.visibleMask = 0uL;
			this.networkObject.SendRPC(this.RPC_CLIENT_UPDATE_PLANKS_VISIBLE, bClearBuffered: true, RPCRecievers.AllBuffered, this.visibleMask);
			this.OnVisibleMaskUpdated();
		}
	}

	/// <summary>
	/// Returns the full array length, which can be larger than the 64 planks the mask can show.
	/// </summary>
	public int MaxPlanks()
	{
		return this.plankGameObjects.Length;
	}
}
