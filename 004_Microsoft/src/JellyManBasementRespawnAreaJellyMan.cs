/*
 * When the server's respawn area respawns a player at a spawn point, this sends an RPC to that
 * player's owner. That client looks the player up by network ID and, if the player is local, plays
 * a cutscene after one second. The dialog depends on whether the configured basement mission is
 * completed.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

[DisallowMultipleComponent]
public class JellyManBasementRespawnAreaJellyMan : HawkNetworkBehaviour
{
	private byte RPC_CLIENT_RESPAWNED;

	[SerializeField]
	[WorldMission]
	private string jellyBasementMission;

	[SerializeField]
	private RespawnArea respawnArea;

	[SerializeField]
	private MissionDialogScriptableObject jellyMissionCompletedDialog;

	[SerializeField]
	private MissionDialogScriptableObject jellyMissionNotCompletedDialog;

	[SerializeField]
	private CameraFocusTransition jellyManCamera;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_RESPAWNED = networkObject.RegisterRPC(ClientRespawned);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		// Only the server subscribes, so only it sends the respawn RPC.
		if (networkObject.IsServer())
		{
			respawnArea.onServerRespawnedUsingSpawnPoint += OnRespawnedUsingSpawnPoint;
		}
	}

	private void OnRespawnedUsingSpawnPoint(PlayerController playerController)
	{
		if ((object)base.networkObject != null && base.networkObject.IsServer())
		{
			// The RPC goes only to the respawned player's owner, not to every client, and carries
			// the player's network ID.
			base.networkObject.SendRPC(RPC_CLIENT_RESPAWNED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
		}
	}

	private IEnumerator Cutscene(MissionDialogScriptableObject missionDialog, PlayerController playerController)
	{
		// Waits one second after the respawn before the cutscene starts.
		yield return new WaitForSeconds(1f);
		yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, new List<PlayerController> { playerController }, jellyManCamera, missionDialog, null);
	}

	private void ClientRespawned(HawkNetReader reader, HawkRPCInfo info)
	{
		PlayerController playerControllerByNetworkID = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
		// Nothing plays if the ID matches no player, if the player is not local, or if the GUID
		// does not parse.
		if (playerControllerByNetworkID && playerControllerByNetworkID.IsLocal() && Guid.TryParse(jellyBasementMission, out var result))
		{
			// Any mission not yet completed, whether active or not, gets the not-completed dialog.
			if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(result))
			{
				StartCoroutine(Cutscene(jellyMissionCompletedDialog, playerControllerByNetworkID));
			}
			else
			{
				StartCoroutine(Cutscene(jellyMissionNotCompletedDialog, playerControllerByNetworkID));
			}
		}
	}
}
