/*
 * Hands out the ancient hat over the network once every scroll is delivered. A local Interact
 * first picks a dialog; only when all scrolls are delivered and no hat has been given yet does it
 * ask the server. The server reserves the giver for that one player in awaitingController,
 * broadcasts that it is unavailable, and confirms back to the sender. The client then plays the
 * getting-hat cutscene and asks the server to spawn the hat. The server checks that the request
 * comes from the reserved player, spawns the hat prefab, switches the second character to the
 * normal hat, and releases the reservation. The giver becomes available again after
 * SpawnAnotherTime, or at once if the reserved player is destroyed. Every peer plays a vanish
 * particle at the spawned hat.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class AncientTrialMissionWhirlPoolHat : HawkNetworkBehaviour
{
	[SerializeField]
	[WorldMission]
	private string ancientMissionGUIDStr;

	[SerializeField]
	private MissionDialogScriptableObject missionCompletedDialog;

	[SerializeField]
	private MissionDialogScriptableObject notDeliveredAllScrollDialog;

	[SerializeField]
	private MissionDialogScriptableObject gettingHatAllScrollDialog;

	[SerializeField]
	private GameObject hatPrefab;

	[SerializeField]
	private Transform spawnTransform;

	[SerializeField]
	private BaseParticle vanishParticlePrefab;

	[SerializeField]
	private CameraFocusTransition guy1CameraFocus;

	[SerializeField]
	private CameraFocusTransition guy2CameraFocus;
	
	[SerializeField]
	private CharacterCustomize guy2CharacterCustomize;

	[SerializeField]
	[ClothingPieceMenu(ClothingSelectionType.Hat)]
	private ClothingHat ancientHatPrefab;
	
	[SerializeField]
	[ClothingPieceMenu(ClothingSelectionType.Hat)]
	private ClothingHat normalHatPrefab;

	// RPC

	private byte RPC_SERVER_REQUEST_INTERACTION; 
	private byte RPC_CLIENT_CONFIRM_INTERACTION;
	
	private byte RPC_CLIENT_SET_AVALIABLE;
	
	private byte RPC_SERVER_REQUEST_SPAWN_HAT;
	private byte RPC_CLIENT_ON_HAT_SPAWNED;

	/// <summary>
	/// This stores the Time.time of this client's last Interact call, not an elapsed duration.
	/// </summary>
	private float timeSinceInteract;
	/// <summary>
	/// Server-side reservation: null means no player is currently being given the hat.
	/// </summary>
	private PlayerController awaitingController;
	/// <summary>
	/// Thirty seconds is used both as the server delay before re-enabling availability and as the
	/// local cooldown in IsAvaliableToEnter.
	/// </summary>
	private const float SpawnAnotherTime = 30.0f;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_SERVER_REQUEST_INTERACTION = networkObject.RegisterRPC(ServerRequestInteraction);
		// The confirm ID is bound to ClientRequestInteraction, the handler that starts the
		// cutscene on the requesting client.
		RPC_CLIENT_CONFIRM_INTERACTION = networkObject.RegisterRPC(ClientRequestInteraction);

		RPC_CLIENT_SET_AVALIABLE = networkObject.RegisterRPC(ClientSetAvaliable);

		RPC_SERVER_REQUEST_SPAWN_HAT = networkObject.RegisterRPC(ServerRequestSpawnHat);
		RPC_CLIENT_ON_HAT_SPAWNED = networkObject.RegisterRPC(ClientOnHatSpawned);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
	}

	public void Interact(PlayerController playerController)
	{
		if (networkObject == null)
		{
			return;
		}

		// The timestamp is taken before any check, so even an interaction that only plays a dialog
		// restarts the local cooldown.
		timeSinceInteract = Time.time;

		Guid ancientMissionGUID;
		if (Guid.TryParse(ancientMissionGUIDStr, out ancientMissionGUID))
		{
			if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(ancientMissionGUID))
			{
				StartCoroutine(PlayDialog(missionCompletedDialog, playerController));
			}
			
			WorldMissionWobblyIslandAncientTrials mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(ancientMissionGUID) as WorldMissionWobblyIslandAncientTrials;
			if (mission)
			{
				if (mission.HasDeliveredHat())
				{
					StartCoroutine(PlayDialog(missionCompletedDialog, playerController));
				}
				else if (!mission.HasDeliveredAllScrolls())
				{
					StartCoroutine(PlayDialog(notDeliveredAllScrollDialog, playerController));
				}
				else
				{
					// The request carries the player's network ID. The server checks ownership and
					// the reservation before it accepts.
					networkObject.SendRPC(RPC_SERVER_REQUEST_INTERACTION, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
				}
			}
		}
	}

	/// <summary>
	/// Returns true when there is only a dialog to play: the mission is completed, the hat is
	/// delivered, scrolls are still missing, or the mission is not active. A hat hand-out also
	/// needs the broadcast availability flag and 30 s since this client's last Interact. For
	/// example, after an interaction at t=100 this returns false at t=120 and true at t=130. It
	/// returns false when there is no network object or the GUID does not parse.
	/// </summary>
	public bool IsAvaliableToEnter()
	{
		if (networkObject == null)
		{
			return false;
		}

		Guid ancientMissionGUID;
		if (Guid.TryParse(ancientMissionGUIDStr, out ancientMissionGUID))
		{
			if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(ancientMissionGUID))
			{
				return true;
			}
			
			WorldMissionWobblyIslandAncientTrials mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(ancientMissionGUID) as WorldMissionWobblyIslandAncientTrials;
			if (mission)
			{
				if (mission.HasDeliveredHat() || 
				    mission.HasDeliveredAllScrolls() == false)
				{
					return true;
				}

				return bIsAvaliable && (Time.time - timeSinceInteract) >= SpawnAnotherTime;
			}

			return true;
		}

		return false;
	}

	private void ServerSetAvaliable(bool bIsAvaliable)
	{
		// An unchanged value returns early, so repeated calls neither re-broadcast nor re-dress
		// the character.
		if (this.bIsAvaliable == bIsAvaliable)
		{
			return;
		}

		if (networkObject == null || networkObject.IsServer() == false)
		{
			return;
		}

		this.bIsAvaliable = bIsAvaliable;
		networkObject.SendRPC(RPC_CLIENT_SET_AVALIABLE, true, RPCRecievers.All, bIsAvaliable);

		if (bIsAvaliable && guy2CharacterCustomize)
		{
			// When the giver becomes available again, the second character is dressed in the
			// ancient hat again. In ServerRequestSpawnHat the normal hat replaces it.
			guy2CharacterCustomize.SetClothingPiece(ClothingSelectionType.Hat, ancientHatPrefab);
		}
	}
	
	private IEnumerator PlayDialog(MissionDialogScriptableObject missionDialog, PlayerController playerController)
	{
		if (missionDialog && playerController)
		{
			// A plain dialog runs as a simple cutscene for the one interacting player, using the
			// first character's camera.
			yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, new List<PlayerController> { playerController }, guy1CameraFocus, missionDialog);
		}
	}

	private IEnumerator PlayGettingHatCutscene(PlayerController playerController)
	{
		if (playerController)
		{
			List<PlayerController> controllers = new() { playerController };
			
			UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers, false, false);

			if (gettingHatAllScrollDialog)
			{
				yield return gettingHatAllScrollDialog.PlayDialogLocally(new() { playerController }, OnGettingHatDialogIndexPlayed);
			}

			UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);

			// The spawn request is sent only after the cutscene has ended.
			networkObject.SendRPC(RPC_SERVER_REQUEST_SPAWN_HAT, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
		}
	}

	private IEnumerator OnGettingHatDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
	{
		switch (dialogIndex)
		{
			case 0:
			{
				if (guy1CameraFocus)
				{
					yield return guy1CameraFocus.SetToCamera(controllers);
				}
			}
				break;
			case 3:
			{
				if (guy2CameraFocus)
				{
					yield return guy2CameraFocus.SetToCamera(controllers);
				}
			}
				break;
			case 4:
			{
				if (guy1CameraFocus)
				{
					yield return guy1CameraFocus.SetToCamera(controllers);
				}
			}
				break;
		}
	}
	
	private void AssignAwaitingController(PlayerController playerController)
	{
		awaitingController = playerController;
		// The destroy callback makes sure a player who leaves mid-cutscene does not hold the
		// reservation forever.
		playerController.onDestroy.AddCallback(OnAwaitingControllerDestroyed);

		ServerSetAvaliable(false);
	}

	private void UnassignAwaitingController(PlayerController playerController)
	{
		// Only the currently reserved player can be released, and an empty reservation is ignored.
		if (playerController != awaitingController || awaitingController == null)
		{
			return;
		}

		awaitingController = null;
		playerController.onDestroy.RemoveCallback(OnAwaitingControllerDestroyed);
		
		// After a normal hand-out, availability comes back only after SpawnAnotherTime. A
		// destroyed player frees it at once instead.
		StartCoroutine(DelayCheckAvaliable());
	}

	private IEnumerator DelayCheckAvaliable()
	{
		yield return new WaitForSeconds(SpawnAnotherTime);
		ServerSetAvaliable(true);
	}
	
	private void OnAwaitingControllerDestroyed(HawkNetworkBehaviour playerController)
	{
		awaitingController = null;

		ServerSetAvaliable(true);
	}

	private void ClientOnHatSpawned(HawkNetReader reader, HawkRPCInfo info)
	{
		// The spawned hat may not exist yet on this peer, so the particle waits until the network
		// object with the sent ID can be found.
		StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(reader.ReadUInt32(), delegate(HawkNetworkBehaviour x)
		{
			if (x && vanishParticlePrefab)
			{
				UnitySingleton<ParticleManager>.Instance.PopPlayPush(vanishParticlePrefab, x.transform.position, x.transform.rotation);
			}
		}));
	}

	private void ServerRequestSpawnHat(HawkNetReader reader, HawkRPCInfo info)
	{
		if (networkObject.IsServer() == false)
		{
			return;
		}

		uint playerControllerNetworkID = reader.ReadUInt32();
		PlayerController clientPlayerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerControllerNetworkID);
		// The sender must own the player controller and that controller must be the reserved one.
		// Because the reservation is released just below, each reservation spawns at most one hat.
		if (clientPlayerController && clientPlayerController.networkObject.GetOwner() == info.sender && awaitingController == clientPlayerController && spawnTransform && hatPrefab)
		{
			void Callback(HawkNetworkBehaviour x)
			{
				if (x)
				{
					networkObject.SendRPC(RPC_CLIENT_ON_HAT_SPAWNED, RPCRecievers.All, x.networkObject.GetNetworkID());
				}
			}
		
			NetworkPrefab.SpawnNetworkPrefab(hatPrefab, Callback, spawnTransform.position, spawnTransform.rotation);

			if (guy2CharacterCustomize)
			{
				guy2CharacterCustomize.SetClothingPiece(ClothingSelectionType.Hat, normalHatPrefab);
			}

			UnassignAwaitingController(clientPlayerController);
		}
	}

	private void ClientRequestInteraction(HawkNetReader reader, HawkRPCInfo info)
	{
		// Only a confirmation sent by the host is accepted.
		if (info.sender.IsHost == false)
		{
			return;
		}

		uint playerControllerNetworkID = reader.ReadUInt32();
		PlayerController clientPlayerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerControllerNetworkID);
		// Only the peer where this player is local plays the cutscene.
		if (clientPlayerController && clientPlayerController.IsLocal())
		{
			StartCoroutine(PlayGettingHatCutscene(clientPlayerController));
		}
	}

	private void ServerRequestInteraction(HawkNetReader reader, HawkRPCInfo info)
	{
		if (networkObject.IsServer() == false)
		{
			return;
		}

		uint playerControllerNetworkID = reader.ReadUInt32();
		PlayerController clientPlayerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerControllerNetworkID);
		// A second player's request is ignored while a reservation is held. The confirmation goes
		// only to the requesting peer.
		if (clientPlayerController && clientPlayerController.networkObject.GetOwner() == info.sender && awaitingController == null)
		{
			AssignAwaitingController(clientPlayerController);
			
			networkObject.SendRPC(RPC_CLIENT_CONFIRM_INTERACTION, info.sender, playerControllerNetworkID);
		}
	}

	/// <summary>
	/// Starts out true on every peer. Clients learn of changes through ClientSetAvaliable, and the
	/// server also sets it directly.
	/// </summary>
	private bool bIsAvaliable = true;
	private void ClientSetAvaliable(HawkNetReader reader, HawkRPCInfo info)
	{
		bIsAvaliable = reader.ReadBoolean();
	}
}
