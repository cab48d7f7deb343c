/*
 * Cycles through a set of lasers with one active at a time, killing any living player inside the
 * active laser's trigger. Update runs only on the server, because NetworkStart leaves the
 * component enabled only there. On the server it zaps players through an RPC and, every
 * lazerChangeInterval seconds, advances and broadcasts the active index. SetActiveLazer_Internal,
 * on server and clients alike, shows only the active laser's renderer and replaces the looping
 * laser sound. That sound gets an InRoom parameter taken from whether a local player is inside
 * characterTrigger.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;
using FMODUnity;

public class LabLazer : HawkNetworkBehaviour
{
	[SerializeField]
	private LabLazerData[] lazers;
	[SerializeField]
	private WobblyPlayerCharacterTrigger characterTrigger;
	[SerializeField]
	private float lazerChangeInterval = 1.5f;
	[SerializeField]
	[EventRef]
	private string zapSound = "event:/Objects/MountainBase/ScienceLab/Objects_ScienceLab_Laser_Death";

	/// <summary>
	/// Index into lazers; it is a byte because the RPC sends it as a single byte.
	/// </summary>
	private byte activeLazer;
	private float time;
	private bool bInRoom;

	// Sound Instance Effects
	private FMOD.Studio.EventInstance laserSoundInstance;

	#region RPCs
	private byte RPC_CLIENT_SET_ACTIVE_LAZER;
	private byte RPC_CLIENT_ZAP;
	#endregion

	protected override void Awake()
	{
		base.Awake();

		characterTrigger.onFirstLocalPlayerEnter += OnFirstLocalPlayerEnter;
		characterTrigger.onLastLocalPlayerExit += OnLastLocalPlayerExit;
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_SET_ACTIVE_LAZER = networkObject.RegisterRPC(ClientSetActiveLazer);
		RPC_CLIENT_ZAP = networkObject.RegisterRPC(ClientZap);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		
		// A disabled component gets no Update calls from Unity, so clients never run the kill and
		// cycle logic.
		enabled = networkObject.IsServer();
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();

		if (laserSoundInstance.isValid())
		{
			laserSoundInstance.release();
		}
	}

	private void Update()
	{
		// Update can run before NetworkStart while the component is still enabled; this guard
		// covers that window.
		if (networkObject == null)
			return;

		List<PlayerCharacter> characters = lazers[activeLazer].triggerSystem.GetOverlappingPlayers();
		for (int i = characters.Count - 1; i >= 0; i--)
		{
			// Dead players are skipped, so each player is zapped and killed once rather than every
			// frame.
			if (!characters[i].IsDead())
			{
				networkObject.SendRPC(RPC_CLIENT_ZAP, RPCRecievers.All, characters[i].GetPlayerPosition());
				characters[i].Kill(2f);
			}
		}

		if (Time.time - time >= lazerChangeInterval)
		{
			time = Time.time;

			// The index wraps around: with three lasers it goes 0, 1, 2, 0 at each interval.
			activeLazer++;
			if (activeLazer >= lazers.Length)
				activeLazer = 0;

			networkObject.SendRPC(RPC_CLIENT_SET_ACTIVE_LAZER, RPCRecievers.AllBuffered, activeLazer);
			SetActiveLazer_Internal(activeLazer);
		}
	}

	private void OnLastLocalPlayerExit(PlayerCharacter character)
	{
		bInRoom = false;
	}

	private void OnFirstLocalPlayerEnter(PlayerCharacter character)
	{
		bInRoom = true;
	}

	private void InRoomChanged()
	{
		if (laserSoundInstance.isValid())
		{
			// The bool is converted to 1 or 0 for the FMOD parameter. It is set only when a new
			// sound instance is created, so enter and exit events take effect at the next laser
			// change.
			laserSoundInstance.setParameterByName("InRoom", Convert.ToSingle(bInRoom));
		}
	}

	private void ClientSetActiveLazer(HawkNetReader reader, HawkRPCInfo info)
	{
		byte activeLazer = reader.ReadByte();
		SetActiveLazer_Internal(activeLazer);
	}
	
	private void ClientZap(HawkNetReader reader, HawkRPCInfo info)
	{
		Vector3 position = reader.ReadVector3();

		if (!string.IsNullOrEmpty(zapSound))
		{
			RuntimeManager.PlayOneShot(zapSound, position);
		}
	}

	private void SetActiveLazer_Internal(byte activeLazer)
	{
		this.activeLazer = activeLazer;

		for (int i = 0; i < lazers.Length; i++)
		{
			lazers[i].renderer.enabled = activeLazer == i;
		}

		string desiredSound = lazers[activeLazer].sound;
		if (laserSoundInstance.isValid())
		{
			laserSoundInstance.release();
			// Clearing the handle makes isValid return false, so this method and OnDestroy never
			// release the same instance twice.
			laserSoundInstance.clearHandle();
		}
		
		// Create New Lazer Sound
		if (!string.IsNullOrEmpty(desiredSound))
		{
			laserSoundInstance = RuntimeManager.CreateInstance(desiredSound);
			// The sound is placed at this object's position, not at the individual laser.
			laserSoundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
			InRoomChanged();
			laserSoundInstance.start();
		}
	}
}
