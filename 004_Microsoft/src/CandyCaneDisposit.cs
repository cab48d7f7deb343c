/*
 * Counts candy canes dropped into a trigger zone and shows a candy-cane counter to players who
 * walk into it. The trigger callback, hooked up in NetworkStart, sorts each collider into a candy
 * cane or a player character, and ignores repeat entries by the same object within half a second.
 * A held candy cane sends an RPC to all receivers and is then destroyed; on each receiving machine
 * the RPC adds one to the CandyCanes stat of every local player controller in the radius and plays
 * the deposit sound. A player entering sends an RPC to that character's owner, which shows the
 * candy-cane counter if no prompt counter is already showing.
 */
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class CandyCaneDisposit : HawkNetworkBehaviour {
	[SerializeField][EventRef] private string depositSound = "event:/Objects/Winter/Objects_2D_Winter_CandyCane_Deliver";
	
	/// <summary>
	/// Hold the ids returned by RegisterRPC in RegisterRPCs; SendRPC uses them to pick the handler
	/// on the receiving side.
	/// </summary>
	private byte RPC_CLIENT_CANDY_CANE_DISPOSITED;
	private byte RPC_CLIENT_ON_PLAYER_ENTER;
	
	[SerializeField] private ColliderTriggerEvent colliderTrigger = null;
	[SerializeField] private PlayerControllersRadius controllersRadius;

	/// <summary>
	/// The last accepted candy cane and the Time.time when it was accepted, used to drop repeated
	/// enter events from the same cane.
	/// </summary>
	private CandyCane previous;
	private float previousTime;
	
	private PlayerCharacter previousCharacter;
	private float previousCharacterTime;

	/// <summary>
	/// Passed back into GetPlayerControllers on each deposit and replaced by whatever it returns.
	/// </summary>
	private List<PlayerController> nonAlloc;
	
	
	protected override void RegisterRPCs(HawkNetworkObject networkObject) {
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_CANDY_CANE_DISPOSITED = networkObject.RegisterRPC(ClientCandyCaneDisposited);
		RPC_CLIENT_ON_PLAYER_ENTER = networkObject.RegisterRPC(ClientOnPlayerEnter);
	}
	
	
	
	
	protected override void NetworkStart(HawkNetworkObject networkObject) {
		base.NetworkStart(networkObject);
		
		if (colliderTrigger != null) {
			colliderTrigger.onTriggerEnter.AddListener(OnColliderTriggerEnter);
		}
	}

	private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider) {
		CandyCane candyCane = collider.GetComponentElseParent<CandyCane>();
		if (candyCane) {
			// Example: the same cane entering at t=10.0 and t=10.3 is ignored (0.3 < 0.5), and at
			// t=10.6 it counts again; a different cane always counts. previousTime moves only when
			// an entry is accepted.
			if (candyCane != previous || Time.time - previousTime >= 0.5f) {
				previousTime = Time.time;
				previous = candyCane;
				OnCandyCaneEntered(candyCane);
			}
			// Returning here means a collider that carries a CandyCane is never also treated as a
			// player.
			return;
		}
		
		PlayerCharacter playerCharacter = collider.GetComponentElseParent<PlayerCharacter>();
		if (playerCharacter) {
			// Characters keep their own debounce state, so a cane entry does not reset the player
			// timer or the reverse.
			if (previousCharacter != playerCharacter || Time.time - previousCharacterTime >= 0.5f) {
				previousCharacter = playerCharacter;
				previousCharacterTime = Time.time;
				OnCharacterEntered(playerCharacter);
			}
		}
	}

	private void OnCharacterEntered(PlayerCharacter character) {
		if (networkObject == null || !character || character.networkObject == null) {
			return;
		}

		// The character's network ID goes only to that character's owner, so ClientOnPlayerEnter
		// runs on the machine that controls it.
		networkObject.SendRPC(RPC_CLIENT_ON_PLAYER_ENTER, character.networkObject.GetOwner(), character.networkObject.GetNetworkID());
	}

	private void OnCandyCaneEntered(CandyCane candyCane) {
		DynamicObject dynamicObject = candyCane.GetComponent<DynamicObject>();
		// A cane only counts when GetFirstGrabber returns a grabber; a cane with no grabber stays
		// in the zone untouched.
		if (dynamicObject && dynamicObject.GetFirstGrabber()) {
			// The RPC goes out before the object is destroyed, and with All receivers the sending
			// machine counts the deposit too.
			networkObject.SendRPC(RPC_CLIENT_CANDY_CANE_DISPOSITED, RPCRecievers.All);
			
			dynamicObject.DestroyGameObject();
		}
	}

	private void ClientOnPlayerEnter(HawkNetReader reader, HawkRPCInfo info) {
		GameInstance gameInstance = GameInstance.Instance;
		// Reads the ID written by OnCharacterEntered; an unknown ID finds no character and ends
		// here.
		PlayerCharacter playerCharacter = gameInstance.GetPlayerCharacterByNetworkID(reader.ReadUInt32());
		if (!playerCharacter) {
			return;
		}
		
		PlayerController playerController = playerCharacter.GetPlayerController();
		if (!playerController || !playerController.IsLocal()) {
			return;
		}

		PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
		// An already showing prompt counter is left as it is instead of being shown again.
		if (!playerControllerUnlocker || playerControllerUnlocker.IsPromptCounterShowing()) {
			return;
		}

		playerControllerUnlocker.ShowCounter(PromptCounterType.CandyCanes);
	}
	
	private void ClientCandyCaneDisposited(HawkNetReader reader, HawkRPCInfo info) {
		if (controllersRadius) {
			nonAlloc = controllersRadius.GetPlayerControllers(true, nonAlloc: nonAlloc);
			if (nonAlloc != null) {
				for (int i = 0; i < nonAlloc.Count; i++) {
					PlayerController playerController = nonAlloc[i];
					// Only local controllers are counted, so each machine raises only its own
					// players' stats when every machine gets the RPC.
					if (!playerController || !playerController.IsLocal()) {
						continue;
					}
					
					PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
					if (!playerControllerUnlocker) {
						continue;
					}

					ushort candyCanes = playerControllerUnlocker.GetWobblyStat(WobblyPlayerStat.CandyCanes);
					// The stat is a ushort, so at 65535 this increment wraps to 0.
					candyCanes++;
					playerControllerUnlocker.SetWobblyStat(WobblyPlayerStat.CandyCanes, candyCanes);

					// The sound plays once per counted local player, so two local players in range
					// hear it twice.
					if (!string.IsNullOrEmpty(depositSound)) {
						RuntimeManager.PlayOneShot(depositSound);
					}
				}
			}
		}
	}
	
	
	
}
