/*
 * Runs a sword-in-the-stone puzzle. When a KnightSword enters the trigger, the server locks it
 * into the hole, has every peer play a sound and the ghost NPC's dialog, and then either fires the
 * Animator's completion trigger for the correct sword or throws a wrong one back out. Open acts
 * only on the server: it marks the hole opened, pushes that bool to the GUID components registered
 * under openGuid, spawns the treasure room and unlocks an achievement for nearby players. Server
 * code changes physics and state and sends RPCs, while the client RPC handlers only play effects,
 * reparent the sword and unlock the achievement on the local player.
 */
using ModWobblyLife;
using FMODUnity;
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(Animator))]
public class KnightSwordHole : HawkNetworkBehaviour {
	/// <summary>
	/// Ids handed out in RegisterRPCs; every SendRPC below relies on them.
	/// </summary>
	private byte RPC_CLIENT_PLAY_SWORD_SOUND;
	private byte RPC_CLIENT_PLAY_DIALOG;
	private byte RPC_CLIENT_SET_SWORD_PARENT;
	private byte RPC_CLIENT_UNLOCK_ACHIEVEMENT;

	[SerializeField]
	private string correctSwordGUID;

	[SerializeField]
	private Transform swordPlacement;
	[SerializeField]
	private Transform swordPlacementOut;
	[SerializeField]
	private Transform wrongSwordForceDirection;
	[SerializeField]
	private float wrongSwordForce = 20f;
	[SerializeField]
	private float wrongSwordForceTorque = 50f;

	[SerializeField]
	private ColliderTriggerEvent colliderTrigger;

	[SerializeField]
	private string openGUIDStr;
	[SerializeField]
	private string ghostNPCGUIDStr;

	[SerializeField]
	private NPCDialogScriptableObject correctDialog;
	[SerializeField]
	private NPCDialogScriptableObject wrongDialog;

	[SerializeField]
	[EventRef]
	string correctSwordSound = "event:/Objects/Objects_SwordCave_CorrectSword";
	[SerializeField]
	[EventRef]
	string wrongSwordSound = "event:/Objects/Objects_SwordCave_WrongSword";

	[SerializeField]
	private GameObject knightTreasureRoomPrefab;

	[Header("Camera Shake Settings")]
	[SerializeField]
	private float shakeRadius = 50f;
	[SerializeField]
	private CameraShakeSettings cameraShake;

	/// <summary>
	/// Parsed from openGUIDStr in Awake. It keys both the assigned-callback registration and the
	/// lookup of components to switch when the opened state changes.
	/// </summary>
	private Guid openGuid;

	private bool bOpened = false;

	/// <summary>
	/// Set while a sword is being handled. After the correct sword it stays set, so the hole
	/// accepts no further swords; it is cleared only after a wrong sword is thrown out.
	/// </summary>
	private KnightSword activeSword;
	/// <summary>
	/// Time.time when the last wrong sword was ejected. The trigger ignores swords for one second
	/// after that.
	/// </summary>
	private float timeSinceLastSword = 0f;

	/// <summary>
	/// Spawned by Open and destroyed along with this object in OnDestroy.
	/// </summary>
	HawkNetworkBehaviour treasureRoomInstance;

	protected override void Awake() {
		base.Awake();

		if(colliderTrigger) {
			colliderTrigger.onTriggerEnter.AddListener(OnColliderTriggerEnter);
		}

		Guid.TryParse(openGUIDStr, out openGuid);
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject) {
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_PLAY_SWORD_SOUND = networkObject.RegisterRPC(ClientPlaySwordSound);
		RPC_CLIENT_PLAY_DIALOG = networkObject.RegisterRPC(ClientPlayDialog);
		RPC_CLIENT_SET_SWORD_PARENT = networkObject.RegisterRPC(ClientSetSwordParent);
		RPC_CLIENT_UNLOCK_ACHIEVEMENT = networkObject.RegisterRPC(ClientUnlockAchievement);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject) {
		base.NetworkStart(networkObject);

		// Clients disable their Animator and leave animation to the server, which is also the only
		// side that sets tComplete.
		if(!networkObject.IsServer()) {
			Animator animator = GetComponent<Animator>();
			if(animator) {
				animator.enabled = false;
			}
		}
	}

	private void OnEnable() {
		if(UnitySingleton<GUIDComponentManager>.Instance) {
			// Components that register under openGuid after the state changes still get the
			// current opened value through this callback, because SetOpened only reaches
			// components already registered.
			UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(openGuid, OnOpenGUIDComponentAssigned);
		}
	}

	private void OnDisable() {
		if(UnitySingleton<GUIDComponentManager>.InstanceExists) {
			UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(openGuid, OnOpenGUIDComponentAssigned);
		}

		// Disabling resets the opened state and pushes false to the linked components.
		if(bOpened) {
			SetOpened(false);
		}
	}

	protected override void OnDestroy() {
		base.OnDestroy();

		if(treasureRoomInstance && treasureRoomInstance.networkObject != null) {
			treasureRoomInstance.networkObject.Destroy();
		}
	}

	private void OnOpenGUIDComponentAssigned(GUIDComponent component) {
		IWobblySetBool wSetBool = component.GetComponent<IWobblySetBool>();
		wSetBool?.Set(bOpened);
	}

	public void Open() {
		// Only the server opens the hole; clients return without changing anything.
		if(networkObject == null || !networkObject.IsServer()) {
			return;
		}

		SetOpened(true);

		if(knightTreasureRoomPrefab) {
			NetworkPrefab.SpawnNetworkPrefab(knightTreasureRoomPrefab, (x) => {
				treasureRoomInstance = x;

				// The spawn finishes in a callback. If this object was destroyed before then,
				// OnDestroy had nothing to remove, so the new instance is destroyed here.
				if(!gameObject && treasureRoomInstance) {
					treasureRoomInstance.networkObject.Destroy();
				}
			});
		}

		var players = GetControllersInArea();

		foreach(PlayerController player in players) {
			// Each RPC goes only to the owner of that player's network object and carries the
			// player's network ID, so ClientUnlockAchievement can check whether that player is
			// local.
			networkObject.SendRPC(RPC_CLIENT_UNLOCK_ACHIEVEMENT, player.networkObject.GetOwner(), player.networkObject.GetNetworkID());
		}
	}

	public void SetOpened(bool bOpened) {
		this.bOpened = bOpened;

		if(UnitySingleton<GUIDComponentManager>.InstanceExists) {
			List<GUIDComponent> components = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(openGuid);
			if(components != null) {
				foreach(GUIDComponent component in components) {
					if(component) {
						IWobblySetBool wSetBool = component.GetComponent<IWobblySetBool>();
						wSetBool?.Set(bOpened);
					}
				}
			}
		}
	}

	private void OnSwordPutIn(KnightSword knightSword) {
		// Rejects a second sword while one is being processed and keeps the sequence on the
		// server; clients also get trigger events but stop here.
		if(activeSword || networkObject == null || !networkObject.IsServer()) {
			return;
		}

		activeSword = knightSword;

		var players = GetControllersInArea();

		foreach(PlayerController player in players) {
			player.ShakeCamera(cameraShake);
		}

		StartCoroutine(OnSwordPutIn_Coroutine(knightSword));
	}

	private HashSet<PlayerController> GetControllersInArea() {

		// Only non-trigger colliders on the Ragdoll layer within shakeRadius count, so shakeRadius
		// sets both the camera-shake area and the achievement area.
		Collider[] colliders = Physics.OverlapSphere(transform.position, shakeRadius, LayerMask.GetMask("Ragdoll"), QueryTriggerInteraction.Ignore);

		// A ragdoll has several colliders that lead to the same controller, and the set keeps each
		// player only once.
		HashSet<PlayerController> players = new HashSet<PlayerController>();

		foreach(Collider collider in colliders) {
			PlayerCharacter character = collider.GetComponentInParent<PlayerCharacter>();
			if(character) {
				players.Add(character.GetPlayerController());
			}
		}

		return players;
	}


	private IEnumerator OnSwordPutIn_Coroutine(KnightSword knightSword) {

		bool bCorrectSword = false;

		if(knightSword) {
			GrabStat grabStat = knightSword.GetComponent<GrabStat>();
			if(grabStat) {
				// Drops the sword from every hand and blocks new grabs while it sits in the hole.
				// Grabbing comes back only when a wrong sword is ejected.
				grabStat.ForceUngrabAll();
				grabStat.SetIsGrabbable(false);
			}

			GUIDComponent guidComp = knightSword.GetComponent<GUIDComponent>();
			if(guidComp && guidComp.GetGUIDString() == correctSwordGUID) {
				bCorrectSword = true;
			}

			networkObject.SendRPC(RPC_CLIENT_PLAY_SWORD_SOUND, RPCRecievers.All, bCorrectSword);

			Rigidbody rb = knightSword.GetComponent<Rigidbody>();
			if(rb && swordPlacement) {
				// The server parents and freezes the sword at swordPlacement: kinematic, no
				// collisions, no interpolation, with world and local pose both set so it snaps
				// exactly onto the placement.
				knightSword.transform.parent = swordPlacement;

				rb.isKinematic = true;
				rb.detectCollisions = false;
				rb.interpolation = RigidbodyInterpolation.None;

				rb.position = swordPlacement.transform.position;
				rb.rotation = swordPlacement.transform.rotation;

				rb.transform.localPosition = Vector3.zero;
				rb.transform.localRotation	= Quaternion.identity;

				rb.angularVelocity = Vector3.zero;
				rb.velocity = Vector3.zero;
			}

			HawkNetworkBehaviour netBehav = knightSword.GetComponent<HawkNetworkBehaviour>();
			if(netBehav) {
				// Clients repeat the parenting through ClientSetSwordParent, which finds the sword
				// by its network ID; true means attach to swordPlacement.
				networkObject.SendRPC(RPC_CLIENT_SET_SWORD_PARENT, true, (RPCRecievers)7, netBehav.networkObject.GetNetworkID(), true);
			}
		}

		// Timeline after insertion: the sound plays at once, the dialog after 1 second, and the
		// outcome after a further 2.5 seconds, 3.5 seconds in total.
		yield return new WaitForSeconds(1f);

		networkObject.SendRPC(RPC_CLIENT_PLAY_DIALOG, RPCRecievers.All, bCorrectSword);

		yield return new WaitForSeconds(2.5f);

		if(bCorrectSword) {

			Animator animator = GetComponent<Animator>();
			if(animator) {
				animator.SetTrigger("tComplete");
			}
		}
		else {

			if(knightSword) {
				Rigidbody rb = knightSword.GetComponent<Rigidbody>();
				if(rb && swordPlacementOut) {
					// A wrong sword becomes physical again and moves to swordPlacementOut. If a
					// direction is set, it is thrown along that transform's forward axis with an
					// impulse of wrongSwordForce and given a spin of wrongSwordForceTorque radians
					// per second on each axis.
					rb.isKinematic = false;
					rb.detectCollisions = true;
					rb.interpolation = RigidbodyInterpolation.Interpolate;

					rb.position = swordPlacementOut.transform.position;
					rb.rotation = swordPlacementOut.transform.rotation;

					if(wrongSwordForceDirection) {
						rb.AddForce(wrongSwordForceDirection.forward * wrongSwordForce, ForceMode.Impulse);
						rb.angularVelocity = Vector3.one * wrongSwordForceTorque;
					}
				}

				knightSword.transform.parent = null;

				HawkNetworkBehaviour netBehav = knightSword.GetComponent<HawkNetworkBehaviour>();
				if(netBehav) {
					networkObject.SendRPC(RPC_CLIENT_SET_SWORD_PARENT, true, (RPCRecievers)7, netBehav.networkObject.GetNetworkID(), false);
				}

				GrabStat grabStat = knightSword.GetComponent<GrabStat>();
				if(grabStat) {
					grabStat.SetIsGrabbable(true);
				}
			}

			// Clearing activeSword and stamping the time reopens the hole once the one-second
			// cooldown in OnColliderTriggerEnter has passed.
			activeSword = null;
			timeSinceLastSword = Time.time;
		}
	}

	private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider) {
		if(activeSword) {
			return;
		}

		// Example: a sword ejected at Time.time 10.0 that falls back in at 10.6 is ignored, and
		// one entering at 11.0 or later is processed.
		if(Time.time - timeSinceLastSword >= 1f) {
			KnightSword knightSword = collider.gameObject.GetComponentElseParent<KnightSword>();

			if(knightSword) {
				OnSwordPutIn(knightSword);
			}
		}
	}

	private void ClientUnlockAchievement(HawkNetReader reader, HawkRPCInfo info) {
		uint playerNetID = reader.ReadUInt32();

		PlayerController player = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerNetID);
		// The RPC reaches each player's owner, but only the machine where that controller is local
		// unlocks the achievement.
		if(player && player.IsLocal()) {
			AchievementManager.Instance.UnlockAchievement(WobblyAchievement.CHOOSE_WISELY, player);
		}
	}

	private void ClientSetSwordParent(HawkNetReader reader, HawkRPCInfo info) {
		uint networkID = reader.ReadUInt32();
		bool bParent = reader.ReadBoolean();

		// Parenting waits in NetworkCoroutine until the sword's network object is available. The
		// check inside skips it if this hole or swordPlacement is gone by then.
		StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkID, (x) => {

			if(this && gameObject && swordPlacement) {
				if(bParent) {
					x.transform.parent = swordPlacement;
					x.transform.localPosition = Vector3.zero;
					x.transform.localRotation = Quaternion.identity;
				}
				else {
					x.transform.parent = null;
				}
			}
		}));
	}

	private void ClientPlayDialog(HawkNetReader reader, HawkRPCInfo info) {
		bool bCorrectSword = reader.ReadBoolean();

		// Each client looks up the ghost NPC from ghostNPCGUIDStr. No dialog plays if that
		// component or its PlayerNPCDialog is missing.
		var ghostNPC = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(Guid.Parse(ghostNPCGUIDStr));
		if(ghostNPC) {
			PlayerNPCDialog npcDialog = ghostNPC.GetComponent<PlayerNPCDialog>();
			if(npcDialog) {
				if(bCorrectSword) {
					npcDialog.PlayDialog(correctDialog, NPCDialogType.Normal);
				}
				else {
					npcDialog.PlayDialog(wrongDialog, NPCDialogType.Normal);
				}
			}
		}
	}

	private void ClientPlaySwordSound(HawkNetReader reader, HawkRPCInfo info) {
		bool bCorrectSword = reader.ReadBoolean();

		if(bCorrectSword) {
			// Both sounds play at the hole's position, not the sword's.
			RuntimeManager.PlayOneShot(correctSwordSound, transform.position);
		}
		else {
			RuntimeManager.PlayOneShot(wrongSwordSound, transform.position);
		}
	}
}
