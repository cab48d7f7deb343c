/*
 * On the server, a player's character entering this trigger adds the player's controller to a list
 * at most once. It also sends that player's network ID to the player's owning connection. That
 * client unlocks the configured achievement if the controller is local.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

public class AchievementUnlockPlayerTrigger : HawkNetworkBehaviour
{
	byte RPC_CLIENT_PLAYER_UNLOCK;
	List<PlayerController> unlockedControllers = new();
	[SerializeField] WobblyAchievement achievement;
	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
        base.RegisterRPCs(networkObject);
		RPC_CLIENT_PLAYER_UNLOCK = networkObject.RegisterRPC(ClientPlayerUnlock);
	}

	void Reset()
	{
		// When the component is reset in the editor, the object moves to the "OnlyRagdoll" layer.
		gameObject.layer = LayerMask.NameToLayer("OnlyRagdoll");
	}

	private void OnTriggerEnter(Collider other)
	{
		PlayerCharacter character = other.GetComponentInParent<PlayerCharacter>();
		if (character)
		{
			PlayerController player = character.GetPlayerController();
			if (character && networkObject != null && networkObject.IsServer())
			{
				// Drops destroyed controllers, which compare as false in Unity, before the
				// duplicate check.
				unlockedControllers.RemoveAll((x) => { return !x; });
				if (!unlockedControllers.Contains(player))
				{
					unlockedControllers.Add(player);
					networkObject.SendRPC(RPC_CLIENT_PLAYER_UNLOCK, player.networkObject.GetOwner(), player.networkObject.GetNetworkID());
				}
			}
		}
	}

	private void ClientPlayerUnlock(HawkNetReader reader, HawkRPCInfo info)
	{
		// Reads the uint32 network ID in the order the server wrote it.
		PlayerController player = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
		if (player && player.IsLocal())
		{
			AchievementManager.Instance.UnlockAchievement(achievement, player);
		}
	}
}
