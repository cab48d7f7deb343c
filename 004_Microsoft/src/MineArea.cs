/*
 * Tracks the player characters inside a mine area, turns off their character customisation while
 * they are inside, and can teleport all of them out. A character may have several colliders, so a
 * per-character count tracks overlapping colliders. Enter handling runs on the first collider,
 * exit handling when the count drops to zero. Characters are also dropped when their network
 * object is destroyed. Grabbing the ghost rock swaps the fog particles, and the server broadcasts
 * it as a buffered RPC.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class MineArea : StaticObject
{
	private byte RPC_CLIENT_GHOST_ROCK_GRABBED;

	[SerializeField]
	private Transform[] teleportTransforms;

	[SerializeField]
	private BaseParticle normalFogParticle;

	[SerializeField]
	private BaseParticle ghostFogParticle;

	/// <summary>
	/// Maps each character to the number of its colliders currently inside the trigger.
	/// </summary>
	private Dictionary<PlayerCharacter, int> characters = new Dictionary<PlayerCharacter, int>();

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		this.RPC_CLIENT_GHOST_ROCK_GRABBED = networkObject.RegisterRPC(ClientGhostRockGrabbed);
	}

	private void OnCharacterEnter(PlayerCharacter playerCharacter)
	{
		// The destroy callback removes characters whose network object goes away while inside.
		playerCharacter.networkObject.onDestroy.AddCallback(OnObjectDestroy);
		CharacterCustomize playerCharacterCustomize = playerCharacter.GetPlayerCharacterCustomize();
		if (playerCharacterCustomize)
		{
			// Passes this area as the source of the restriction, and the exit path lifts it with
			// the same source.
			playerCharacterCustomize.ServerSetAllowCustoms(this, bAllowedCustoms: false);
		}
	}

	private void OnCharacterExit(PlayerCharacter playerCharacter)
	{
		playerCharacter.networkObject.onDestroy.RemoveCallback(OnObjectDestroy);
		CharacterCustomize playerCharacterCustomize = playerCharacter.GetPlayerCharacterCustomize();
		if (playerCharacterCustomize)
		{
			playerCharacterCustomize.ServerSetAllowCustoms(this, bAllowedCustoms: true);
		}
	}

	public void OnGhostRockGrabbed()
	{
		if (this.normalFogParticle)
		{
			this.normalFogParticle.Stop();
		}
		if (this.ghostFogParticle)
		{
			this.ghostFogParticle.Play();
		}
		if (this.networkObject != null && this.networkObject.IsServer())
		{
			this.networkObject.SendRPC(this.RPC_CLIENT_GHOST_ROCK_GRABBED, bClearBuffered: true, RPCRecievers.AllBuffered);
		}
	}

	private void OnTriggerEnter(Collider other)
	{
		PlayerCharacter componentElseParent = other.gameObject.GetComponentElseParent<PlayerCharacter>();
		if (componentElseParent)
		{
			// A second collider from the same character only raises the count to 2, and enter
			// handling does not run again.
			if (this.characters.TryGetValue(componentElseParent, out var value))
			{
				this.characters[componentElseParent]++;
				return;
			}
			this.characters.Add(componentElseParent, 1);
			this.OnCharacterEnter(componentElseParent);
		}
	}

	private void OnTriggerExit(Collider other)
	{
		PlayerCharacter componentElseParent = other.gameObject.GetComponentElseParent<PlayerCharacter>();
		// A count of 2 drops to 1 and the character stays. A count of 1 drops to 0, so the entry
		// is removed and exit handling runs.
		if (componentElseParent && this.characters.TryGetValue(componentElseParent, out var value) && --this.characters[componentElseParent] <= 0)
		{
			this.characters.Remove(componentElseParent);
			this.OnCharacterExit(componentElseParent);
		}
	}

	private void OnObjectDestroy(HawkNetworkObject networkObject)
	{
		// Removes only the entry; customisation is not switched back on here.
		if (networkObject.GetNetworkBehaviour() is PlayerCharacter key)
		{
			this.characters.Remove(key);
		}
	}

	public void Exit()
	{
		if (this.teleportTransforms == null)
		{
			return;
		}
		// Teleport points are handed out round-robin, e.g. 5 characters and 2 points use indices
		// 0, 1, 0, 1, 0.
		int teleportIndex = 0;
		foreach (KeyValuePair<PlayerCharacter, int> character in this.characters)
		{
			// Destroyed characters are skipped without using up a teleport point.
			if (!character.Key)
			{
				continue;
			}
			this.OnCharacterExit(character.Key);
			if (teleportIndex >= this.teleportTransforms.Length)
			{
				teleportIndex = 0;
			}
			Transform teleportTransform = this.teleportTransforms[teleportIndex];
			// A null teleport point leaves that character in place, but the index still moves on.
			if (teleportTransform)
			{
				if (character.Key.GetPlayerController())
				{
					// Any current interaction is ended before the character is moved.
					character.Key.GetPlayerController().GetPlayerControllerInteractor().ForceRequestExit();
				}
				character.Key?.SetPlayerPositionAndRotation(teleportTransform.position, teleportTransform.rotation, true);
			}
			teleportIndex++;
		}
		// Cleared after the loop, because changing a Dictionary during foreach throws.
		this.characters.Clear();
	}

	private void ClientGhostRockGrabbed(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server already ran OnGhostRockGrabbed before sending the RPC.
		if (!this.networkObject.IsServer())
		{
			this.OnGhostRockGrabbed();
		}
	}

	private void OnDrawGizmos()
	{
		Gizmos.color = Color.black;
		if (this.teleportTransforms != null)
		{
			foreach (Transform transform in this.teleportTransforms)
			{
				Gizmos.DrawWireCube(transform.position + Vector3.up * 0.5f, Vector3.one);
			}
		}
	}
}
