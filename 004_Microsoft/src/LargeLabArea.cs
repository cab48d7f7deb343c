/*
 * Marks a trigger area where players have customs disallowed and hear a death sound when they die.
 * The server subscribes to each entering player's kill event and turns customs off, then reverses
 * both on exit. A kill sends an RPC only to the owner of that character, whose client plays the
 * sound.
 */
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
[RequireComponent(typeof(WobblyPlayerCharacterTrigger))]
public class LargeLabArea : HawkNetworkBehaviour
{
	[SerializeField, EventRef]
	private string deathSound = "event:/UI/UI_ScienceLab_Death";
	private byte RPC_CLIENT_PLAY_DEATH;
	private WobblyPlayerCharacterTrigger characterTrigger;

	protected override void Awake()
	{
		base.Awake();

		characterTrigger = GetComponent<WobblyPlayerCharacterTrigger>();
		characterTrigger.onServerPlayerEnter += OnServerPlayerEnter;
		characterTrigger.onServerPlayerExit += OnServerPlayerExit;
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_PLAY_DEATH = networkObject.RegisterRPC(ClientPlayDeathSound);
	}

	private void OnServerPlayerEnter(PlayerCharacter playerCharacter)
	{
		playerCharacter.onPlayerCharacterKilled += OnPlayerCharacterKilled;

		var characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
		if (characterCustomize)
		{
			// This component is passed as the first argument in both the enter and the exit call.
			characterCustomize.ServerSetAllowCustoms(this, false);
		}
	}

	private void OnServerPlayerExit(PlayerCharacter playerCharacter)
	{
		playerCharacter.onPlayerCharacterKilled -= OnPlayerCharacterKilled;

		var characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
		if (characterCustomize)
		{
			characterCustomize.ServerSetAllowCustoms(this, true);
		}
	}

	private void OnPlayerCharacterKilled(PlayerCharacter character)
	{
		//We should only be bound while on the server, but just to make sure we dont spam RPC calls
		if (networkObject != null && networkObject.IsServer())
		{
			//Called only on the server
			networkObject.SendRPC(RPC_CLIENT_PLAY_DEATH, character.networkObject.GetOwner());
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();

		//Release anything
		List<PlayerCharacter> overlaps = characterTrigger.GetOverlappingPlayers();
		// Players still inside at destruction get no exit callback, so their kill handlers are
		// removed here.
		for (int i = 0; i < overlaps.Count; ++i)
		{
			if (overlaps[i])
			{
				overlaps[i].onPlayerCharacterKilled -= OnPlayerCharacterKilled;
			}
		}
	}


	private void ClientPlayDeathSound(HawkNetReader reader, HawkRPCInfo info)
	{
		// The sound plays at the world origin, not at the character.
		RuntimeManager.PlayOneShot(deathSound, Vector3.zero);
	}
}
