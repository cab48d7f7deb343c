/*
 * Runs a networked player character: on wake it collects its own, sibling and child components,
 * then links to one PlayerController and replicates death, bed, sleeping, emote and cutscene state
 * through RPCs registered in RegisterRPCs. Server-side setters change local state first, then send
 * a buffered RPC to the other peers, whose handlers call the same internal method. Emotes go from
 * owner or server to ServerEmote, which checks the sender and rebroadcasts ClientEmote to all
 * peers for dialog, sound and animation. Kill ragdolls the body, broadcasts death and destroys the
 * network object, telling the controller once destruction happens. FakeHide turns a character into
 * a hidden, pinned body that follows a target rigidbody.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using ModWobblyLife;
using ModWobblyLife.Network;
using Rewired;
using UnityEngine;
using UnityEngine.Localization;

[RequireComponent(typeof(CharacterCustomize))]
[RequireComponent(typeof(WorldDynamicObject))]
[RequireComponent(typeof(RagdollController))]
[RequireComponent(typeof(PlayerCharacterMovement))]
[RequireComponent(typeof(PlayerCharacterInput))]
[RequireComponent(typeof(PlayerCharacterSound))]
[RequireComponent(typeof(PlayerNPCDialog))]
public class PlayerCharacter : HawkNetworkBehaviour {
	/// <summary>
	/// RPC ids returned by RegisterRPC in RegisterRPCs; they stay at zero until that runs, so the
	/// send methods rely on registration having happened first.
	/// </summary>
	private byte RPC_CLIENT_EMOTE;
	private byte RPC_SERVER_EMOTE;
	private byte RPC_CLIENT_SET_IS_SLEEPING;
	private byte RPC_CLIENT_SET_IS_IN_BED;
	private byte RPC_CLIENT_DEAD;
	private byte RPC_SERVER_SET_PLAYER_IN_CUTSCENE;

	public Action<PlayerController> onPlayerControllerAssigned;
	public Action<PlayerCharacter> onPlayerCharacterKilled;
	public Action<PlayerCharacter> onPlayerDestroyed;
	public Action<bool> onPlayerSleepingChanged;
	public Action<bool, CharacterBedMode> onPlayerInBedChanged;
	public Action<PlayerCharacter, bool> onPlayerCamUIAllowedChanged;
	public Action<PlayerCharacter> onEnable;
	public Action<PlayerCharacter> onDisable;

	[SerializeField]
	private BaseParticle sleepingParticle;

	[SerializeField]
	private CharacterNameTag characterNameTag;

	[SerializeField]
	private EmoteDataScriptableObject emoteDataScriptableObject;

	private PlayerController playerController;

	private PlayerCharacterAnimController playerCharacterAnimController;

	private PlayerCharacterMovement playerCharacterMovement;

	private PlayerCharacterInput playerCharacterInput;

	private PlayerCharacterSound playerCharacterSound;

	private PlayerNPCDialog dialog;

	private CharacterCustomize characterCustomize;

	private PlayerRenderTextureCamera playerRenderTextureCamera;

	private RagdollController ragdollController;

	private GameplayCamera gameplayCamera;

	private PlayerBody playerBody;

	private WorldDynamicObject worldDynamicObject;

	private CameraFocus cameraFocus;

	private ModPlayerCharacter modPlayerCharacter;

	/// <summary>
	/// Starts true; SetPlayerCamUIAllowed raises onPlayerCamUIAllowedChanged only when this value
	/// actually flips.
	/// </summary>
	private bool bIsPlayerCamUIAllowed = true;

	private bool bIsCharacterNameVisible = true;

	private CharacterBedMode bedMode;

	private bool bDead;

	private bool bIsSleeping;

	private bool bIsInBed;

	private bool bIsDestroyed;

	private Player player;
	
	private bool bInCutscene;

	/// <summary>
	/// Holds Time.time taken at NetworkStart, an absolute moment rather than a duration; to get the
	/// character's age, subtract it from Time.time.
	/// </summary>
	private float timeSinceSpawned;
	
	/// <summary>
	/// Highest cutscene timestep accepted so far; ServerSetPlayerInCutscene drops older messages,
	/// e.g. with 50 stored, 48 is ignored while 50 or 51 is applied.
	/// </summary>
	private ulong cutsceneTimestep;

	/// <summary>
	/// Compared against incoming timesteps in ClientSetIsInBed so that an out-of-order bed message
	/// older than this value is dropped.
	/// </summary>
	private ulong isInBedTimestep;

	protected override void Awake() {
		base.Awake();
		cameraFocus = GetComponentInChildren<CameraFocus>();
		playerCharacterMovement = GetComponent<PlayerCharacterMovement>();
		playerCharacterInput = GetComponent<PlayerCharacterInput>();
		playerCharacterAnimController = GetComponentInChildren<PlayerCharacterAnimController>();
		playerCharacterSound = GetComponent<PlayerCharacterSound>();
		characterCustomize = GetComponent<CharacterCustomize>();
		playerRenderTextureCamera = GetComponentInChildren<PlayerRenderTextureCamera>();
		ragdollController = GetComponent<RagdollController>();
		playerBody = GetComponentInChildren<PlayerBody>();
		worldDynamicObject = GetComponent<WorldDynamicObject>();
		dialog = GetComponent<PlayerNPCDialog>();
		// Lets the name tag ask IsCharacterNameVisible each time, so both the per-character flag
		// and the saved options are checked live.
		if (characterNameTag) {
			characterNameTag.funcVisibleOverride.AddCallback(IsCharacterNameVisible);
		}
	}

	protected virtual void OnEnable() {
		onEnable?.Invoke(this);
	}

	/// <summary>
	/// Stops the bed particle and forces the controller's interactor to leave any action, so a
	/// disabled character is not left mid-interaction.
	/// </summary>
	protected virtual void OnDisable() {
		onDisable?.Invoke(this);
		if (sleepingParticle) {
			sleepingParticle.Stop();
		}
		if (playerController) {
			PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
			if (playerControllerInteractor) {
				playerControllerInteractor.ForceRequestExit();
			}
		}
	}
	
	/// <summary>
	/// If this reference is not set yet when NetworkStart runs, the AssignPlayerCharacter call
	/// there is skipped.
	/// </summary>
	protected override void OnAwaitedObjectRecieved(HawkNetworkBehaviour networkBehaviour) {
		base.OnAwaitedObjectRecieved(networkBehaviour);
		modPlayerCharacter = networkBehaviour.GetComponent<ModPlayerCharacter>();
	}
	
	protected override void NetworkStart(HawkNetworkObject networkObject) {
		base.NetworkStart(networkObject);
		// Ties mod cleanup to network destruction; Kill later adds a second onDestroy callback for
		// death reporting.
		networkObject.onDestroy.AddCallback(OnNetworkDestroy);
		if (modPlayerCharacter) {
			modPlayerCharacter.AssignPlayerCharacter(this);
		}
		if (GameInstance.Instance) {
			GameInstance.Instance.Assign(this);
		}
		timeSinceSpawned = Time.time;
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject) {
		base.RegisterRPCs(networkObject);
		RPC_SERVER_EMOTE = networkObject.RegisterRPC(ServerEmote);
		RPC_CLIENT_EMOTE = networkObject.RegisterRPC(ClientEmote);
		RPC_CLIENT_SET_IS_SLEEPING = networkObject.RegisterRPC(ClientSetIsSleeping);
		RPC_CLIENT_SET_IS_IN_BED = networkObject.RegisterRPC(ClientSetIsInBed);
		// ClientDead is registered with a server validate mask and ServerSetPlayerInCutscene with
		// an owner mask, so the networking layer checks who sent each of them.
		RPC_CLIENT_DEAD = networkObject.RegisterRPC(ClientDead,RPCValidateMask.Server);
		RPC_SERVER_SET_PLAYER_IN_CUTSCENE = networkObject.RegisterRPC(ServerSetPlayerInCutscene, RPCValidateMask.Owner);
	}
	
	/// <summary>
	/// Only the first controller is kept; later calls return early. A local controller hides this
	/// character's name tag for its own local player id.
	/// </summary>
	public void AssignPlayerController(PlayerController playerController) {
		if (this.playerController) {
			return;
		}
		this.playerController = playerController;
		AssignCallbacks(playerController);
		if (playerController.IsLocal()) {
			if (characterNameTag) {
				characterNameTag.SetVisible(bVisible: false, playerController.GetLocalPlayerid());
			}
		}
		onPlayerControllerAssigned?.Invoke(playerController);
	}
	
	/// <summary>
	/// Runs each handler at once if the rewired player or camera already exists, and also
	/// subscribes so that later assignments update the cached references.
	/// </summary>
	private void AssignCallbacks(PlayerController playerController) {
		PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
		if (inputManager) {
			if (inputManager.GetRewiredPlayer() != null) {
				OnRewiredPlayerAssigned(inputManager.GetRewiredPlayer());
			}
			inputManager.onRewiredPlayerAssigned += OnRewiredPlayerAssigned;
		}
		GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
		playerController.onGameplayCameraCreated += OnGameplayCameraCreated;
		if (gameplayCamera) {
			OnGameplayCameraCreated(playerController, gameplayCamera);
		}
	}
	
	private void UnassignCallbacks(PlayerController playerController) {
		PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
		if (inputManager) {
			inputManager.onRewiredPlayerAssigned -= OnRewiredPlayerAssigned;
		}
		playerController.onGameplayCameraCreated -= OnGameplayCameraCreated;
	}

	private void OnRewiredPlayerAssigned(Player player) {
		this.player = player;
	}

	private void OnGameplayCameraCreated(PlayerController controller, GameplayCamera gameplayCamera) {
		this.gameplayCamera = gameplayCamera;
	}

	/// <summary>
	/// Runs only on the server, once, and only with a controller assigned; bDead becomes true in
	/// ClientDead, which the server also receives because the RPC targets All.
	/// </summary>
	public void Kill(float timeInSeconds = 0f) {
		if (networkObject == null || bDead || !networkObject.IsServer() || !playerController) {
			return;
		}
		if (ragdollController) {
			ragdollController.Ragdoll();
			// Locking keeps the body limp for the rest of its life instead of letting it recover
			// from the ragdoll.
			ragdollController.LockRagdollState();
		}
		networkObject.SendRPC(RPC_CLIENT_DEAD, bClearBuffered: true, RPCRecievers.All);
		if (playerController) {
			// Reports the death only if the controller still points at this character when it is
			// destroyed, so a replacement that was already assigned is not reported as dead.
			networkObject.onDestroy.AddCallback(delegate {
				if (playerController && playerController.GetPlayerCharacter() == this) {
					playerController.OnServerPlayerDied(this);
				}
			});
		}
		// With a delay such as Kill(3f) the body stays in the world for three seconds, so it is
		// made ungrabbable and drops whatever it holds; with 0 it is destroyed at once and this is
		// skipped.
		if (timeInSeconds > 0f && playerBody) {
			playerBody.SetGrabable(false);
			playerBody.ForceLetGoEverything();
		}
		networkObject.Destroy(timeInSeconds);
	}
	
	/// <summary>
	/// Sends to the server and the other peers; ServerEmote returns on every non-server peer, so
	/// only the server forwards the emote to everyone.
	/// </summary>
	public void PlayEmote(string emoteKey) {
		if (networkObject != null && (networkObject.IsServer() || networkObject.IsOwner())) {
			networkObject.SendRPC(RPC_SERVER_EMOTE, RPCRecievers.Server | RPCRecievers.Others, emoteKey);
		}
	}
	
	/// <summary>
	/// Both network destruction and Unity OnDestroy destroy the mod network object, so whichever
	/// happens first tears it down.
	/// </summary>
	private void OnNetworkDestroy(HawkNetworkObject networkObject) {
		if (modPlayerCharacter) {
			modPlayerCharacter.modNetworkObject.Destroy();
		}
	}
	
	protected override void OnDestroy() {
		base.OnDestroy();
		bIsDestroyed = true;
		if (modPlayerCharacter) {
			modPlayerCharacter.modNetworkObject.Destroy();
		}
		if (playerBody) {
			// The body object is destroyed explicitly here, since it is destroyed separately from
			// this component.
			UnityEngine.Object.Destroy(playerBody.gameObject);
		}
		if (playerController) {
			UnassignCallbacks(playerController);
		}
		if (GameInstance.InstanceExists) {
			GameInstance.GetRawInstance().Unassign(this);
		}
		onPlayerDestroyed?.Invoke(this);
	}

	public ModPlayerCharacter GetModPlayerCharacter() {
		return modPlayerCharacter;
	}

	public void SetCharacterNameVisible(bool bIsCharacterNameVisible) {
		this.bIsCharacterNameVisible = bIsCharacterNameVisible;
	}
	
	/// <summary>
	/// A missing options record counts as visible; otherwise the saved bShowPlayerNames setting
	/// decides.
	/// </summary>
	private bool IsCharacterNameVisible() {
		if (!bIsCharacterNameVisible) {
			return false;
		}
		SaveOptionsData optionsData = SaveGameManager.Instance.GetOptionsData();
		return optionsData == null || optionsData.bShowPlayerNames;
	}
	
	public void SetPlayerName(string playerName) {
		if (characterNameTag) {
			characterNameTag.SetText(playerName);
		}
	}

	public bool HasEnteredAction() {
		if (playerController) {
			PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
			if (playerControllerInteractor) {
				return playerControllerInteractor.HasEnteredAction();
			}
		}
		return false;
	}
	
	public Player GetRewiredPlayer() {
		return player;
	}

	public PlayerRenderTextureCamera GetPlayerRenderTextureCamera() {
		return playerRenderTextureCamera;
	}

	public Vector3 GetPlayerPosition() {
		return playerBody.transform.position;
	}

	public Quaternion GetPlayerRotation() {
		return playerBody.transform.rotation;
	}

	public Vector3 GetPlayerForward() {
		return playerBody.transform.forward;
	}

	public Transform GetPlayerTransform() {
		return playerBody.transform;
	}

	public Rigidbody GetHipRigidbody() {
		return playerBody.GetRigidbody();
	}

	public Vector3 GetCenterFeetPosition() {
		return playerCharacterMovement.GetCenterFeetPosition();
	}

	public PlayerBody GetPlayerBody() {
		return playerBody;
	}

	public PlayerCharacterMovement GetPlayerCharacterMovement() {
		return playerCharacterMovement;
	}

	public PlayerCharacterAnimController GetPlayerCharacterAnimController() {
		return playerCharacterAnimController;
	}

	public PlayerCharacterSound GetPlayerCharacterSound() {
		return playerCharacterSound;
	}

	public PlayerCharacterInput GetPlayerCharacterInput() {
		return playerCharacterInput;
	}

	public PlayerController GetPlayerController() {
		return playerController;
	}

	public CharacterCustomize GetPlayerCharacterCustomize() {
		return characterCustomize;
	}

	public GameplayCamera GetGameplayCamera() {
		return gameplayCamera;
	}

	public RagdollController GetRagdollController() {
		return ragdollController;
	}

	public WorldDynamicObject GetWorldDynamicObject() {
		return worldDynamicObject;
	}

	public void SetPlayerPosition(Vector3 position) {
		playerCharacterMovement?.SetPlayerPosition(position);
	}
	
	public void SetPlayerRotation(Quaternion rotation) {
		playerCharacterMovement?.SetPlayerRotation(rotation);
	}
	
	public void SetPlayerPositionAndRotation(Vector3 position, Quaternion rotation, bool bResetVelocity = true) {
		playerCharacterMovement?.SetPlayerPositionAndRotation(position, rotation, bResetVelocity);
	}
	
	public CameraFocus GetCameraFocus() {
		return cameraFocus;
	}

	public bool IsDead() {
		return bDead;
	}

	/// <summary>
	/// Server-only; a call with the same bed flag and mode is ignored. Only the timestep and flag
	/// are sent, not the bed mode.
	/// </summary>
	public void SetIsInBed(bool bIsInBed, CharacterBedMode bedMode = CharacterBedMode.Sleeping) {
		if (playerController == null) {
			return;
		}
		if (networkObject == null || !networkObject.IsServer()) {
			return;
		}
		if (this.bIsInBed == bIsInBed && this.bedMode == bedMode) {
			return;
		}
		SetIsInBed_Internal(bIsInBed, bedMode);
		networkObject.SendRPC(RPC_CLIENT_SET_IS_IN_BED, bClearBuffered: true, RPCRecievers.Others, HawkNetworkManager.DefaultInstance.GetTimestep(),bIsInBed);
	}
	
	private void SetIsInBed_Internal(bool bIsInBed, CharacterBedMode bedMode) {
		this.bIsInBed = bIsInBed;
		this.bedMode = bedMode;
		if (sleepingParticle) {
			if (bIsInBed) {
				sleepingParticle.Play();
			} else {
				sleepingParticle.Stop();
			}
		}
		// CharacterFace is looked up on each call; without one, only the particle and the event
		// respond.
		CharacterFace characterFace = GetComponent<CharacterFace>();
		if (characterFace) {
			if (bIsInBed) {
				characterFace.SetFaceExpression(CharacterFaceState.CloseEyes);
			} else {
				characterFace.SetFaceExpression(CharacterFaceState.Normal);
			}
		}
		onPlayerInBedChanged?.Invoke(bIsInBed, bedMode);
	}

	/// <summary>
	/// Also refuses when the controller disallows sleeping, so a sleep request can be ignored
	/// without any message.
	/// </summary>
	public void SetIsSleeping(bool bIsSleeping) {
		if (playerController == null || !playerController.IsAllowedToSleep()) {
			return;
		}
		if (networkObject == null || !networkObject.IsServer()) {
			return;
		}
		if (this.bIsSleeping == bIsSleeping) {
			return;
		}
		SetIsSleeping_Internal(bIsSleeping);
		networkObject.SendRPC(RPC_CLIENT_SET_IS_SLEEPING, bClearBuffered: true, RPCRecievers.Others, bIsSleeping);
	}
	
	private void SetIsSleeping_Internal(bool bIsSleeping) {
		this.bIsSleeping = bIsSleeping;
		onPlayerSleepingChanged?.Invoke(bIsSleeping);
	}

	public bool IsSleeping() {
		return bIsSleeping;
	}

	public bool IsInBed() {
		return bIsInBed;
	}
	
	public bool IsInBedForSleeping() {
		return bIsInBed && bedMode == CharacterBedMode.Sleeping;
	}
	
	public CharacterBedMode GetCharacterBedMode() {
		return bedMode;
	}
	
	public bool IsDestroyed() {
		return bIsDestroyed;
	}

	/// <summary>
	/// Only the owner can change this; it stores the flag locally and sends a timestep first so
	/// that receivers can order the messages.
	/// </summary>
	public void OwnerSetIsInCutscene(bool bInCutscene) {
		if (networkObject == null || !networkObject.IsOwner()) {
			return;
		}
		if (this.bInCutscene == bInCutscene) {
			return;
		}
		this.bInCutscene = bInCutscene;
		networkObject.SendRPC(RPC_SERVER_SET_PLAYER_IN_CUTSCENE, RPCRecievers.Server | RPCRecievers.Others, HawkNetworkManager.DefaultInstance.GetTimestep(), bInCutscene);
	}

	public void SetPlayerCamUIAllowed(bool bIsPlayerCamUIAllowed) {
		if (this.bIsPlayerCamUIAllowed == bIsPlayerCamUIAllowed) {
			return;
		}
		this.bIsPlayerCamUIAllowed = bIsPlayerCamUIAllowed;
		onPlayerCamUIAllowedChanged?.Invoke(this, bIsPlayerCamUIAllowed);
	}
	
	public bool IsPlayerCamUIAllowed() {
		return bIsPlayerCamUIAllowed;
	}

	public float GetTimeSinceSpawned() {
		return timeSinceSpawned;
	}
	
	/// <summary>
	/// Pins the ragdoll to the target: movement, sound, clothing, skinned meshes, anim targets,
	/// ragdoll parts and colliders are switched off, limbs are made kinematic, and a coroutine
	/// moves each part onto the target every physics step.
	/// </summary>
	public static void FakeHide(PlayerCharacter playerCharacter, Rigidbody target) {
		playerCharacter.gameObject.AddComponent<PlayerCharacterStopAllowedJob>();
		playerCharacter.GetRagdollController()?.Wakeup(true);
		playerCharacter.GetRagdollController()?.LockRagdollState();
		playerCharacter.GetPlayerBody()?.ForceLetGoEverything();
		playerCharacter.GetPlayerBody().GetLeftHand().SetIsAllowedToGrab(false);
		playerCharacter.GetPlayerBody().GetRightHand().SetIsAllowedToGrab(false);
		VanishComponent.Vanish(playerCharacter.gameObject);
		VanishComponent.SetVisibleLocal(playerCharacter.gameObject, true);
		VanishComponent vanishComponent = playerCharacter.GetComponentInChildren<VanishComponent>();
		if (vanishComponent) {
			vanishComponent.gameObject.SetActive(true);
			CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
			if (characterCustomize) {
				characterCustomize.RemoveAllClothes(true);
				characterCustomize.enabled = false;
				// Clothes applied later are stripped again at once, so the disabled customizer
				// cannot re-dress the hidden body.
				characterCustomize.onClothesChanged += delegate(CharacterCustomize x) {
					if (x && characterCustomize) {
						characterCustomize.RemoveAllClothes(true);
					}
				};
			}
			PlayerCharacterSound characterSound = playerCharacter.GetComponent<PlayerCharacterSound>();
			if (characterSound) {
				characterSound.enabled = false;
			}
			PlayerCharacterMovement characterMovement = playerCharacter.GetComponent<PlayerCharacterMovement>();
			if (characterMovement) {
				characterMovement.enabled = false;
			}
			SkinnedMeshEnableDisable skinnedMeshEnableDisable = playerCharacter.GetComponentInChildren<SkinnedMeshEnableDisable>();
			if (skinnedMeshEnableDisable) {
				skinnedMeshEnableDisable.gameObject.SetActive(false);
			}
			foreach (RagdollAnimTarget animTarget in playerCharacter.GetPlayerBody().GetComponentsInChildren<RagdollAnimTarget>()) {
				animTarget.enabled = false;
			}
			foreach (RagdollPart part in playerCharacter.GetPlayerBody().GetComponentsInChildren<RagdollPart>()) {
				part.enabled = false;
			}

			foreach (Collider collider in playerCharacter.GetPlayerBody().GetComponentsInChildren<Collider>()) {
				collider.enabled = false;
			}
			
			foreach (RagdollPart part in playerCharacter.GetPlayerBody().GetRagdollParts()) {
				part.GetRigidbody().isKinematic = true;
			}
			// A tiny collider of radius 0.0001 is left on the body; collisions between it and
			// every collider under the target are ignored so that the two do not push each other
			// apart.
			SphereCollider sphereCollider = playerCharacter.GetPlayerBody().gameObject.AddComponent<SphereCollider>();
			if (sphereCollider) {
				sphereCollider.radius = 0.0001f;
				if (target) {
					foreach (Collider collider2 in target.GetComponentsInChildren<Collider>()) {
						Physics.IgnoreCollision(collider2, sphereCollider);
					}					
				}
			}
			playerCharacter.StartCoroutine(KeepRBInSameSpot());
		}
		// Has no exit condition; it keeps running after every fixed update until Unity stops the
		// coroutine along with its host object, and skips steps while the target or character is
		// gone.
		IEnumerator KeepRBInSameSpot() {
			WaitForFixedUpdate wait = new WaitForFixedUpdate();
			while (true) {
				yield return wait;
				if (target && playerCharacter) {
					PlayerBody playerBody = playerCharacter.GetPlayerBody();
					if (playerBody) {
						Vector3 position = target.position;
						foreach (RagdollPart part in playerBody.GetRagdollParts()) {
							// Setting both the transform and the rigidbody position makes
							// rendering and physics agree in the same step.
							part.GetRigidbody().transform.position = part.GetRigidbody().position = position;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Reads the timestep before the flag to match the send order in OwnerSetIsInCutscene; an equal
	/// timestep still passes. Entering a cutscene zeroes the ragdoll velocity, and the flag itself
	/// is not stored here.
	/// </summary>
	private void ServerSetPlayerInCutscene(HawkNetReader reader, HawkRPCInfo info) {
		ulong timeStep = reader.ReadUInt64();
		if (timeStep < cutsceneTimestep) {
			return;
		}
		cutsceneTimestep = timeStep;
		bool bInCutscene = reader.ReadBoolean();
		if (bInCutscene && playerBody) {
			playerBody.SetRagdollVelocity(Vector3.zero);
		}
	}
	
	private void ClientDead(HawkNetReader reader, HawkRPCInfo info) {
		bDead = true;
		onPlayerCharacterKilled?.Invoke(this);
	}

	/// <summary>
	/// The server already applied the change in SetIsInBed, so it skips. Clients keep their current
	/// bedMode because the message carries only the flag.
	/// </summary>
	private void ClientSetIsInBed(HawkNetReader reader, HawkRPCInfo info) {
		if (networkObject.IsServer()) {
			return;
		}
		ulong timeStep = reader.ReadUInt64();
		if (!(isInBedTimestep > timeStep)) {
			SetIsInBed_Internal(reader.ReadBoolean(), bedMode);
		}
	}

	/// <summary>
	/// The server skips for the same reason as in ClientSetIsInBed; there is no timestep check
	/// here, so the last message to arrive wins.
	/// </summary>
	private void ClientSetIsSleeping(HawkNetReader reader, HawkRPCInfo info) {
		if (!networkObject.IsServer()) {
			SetIsSleeping_Internal(reader.ReadBoolean());
		}
	}
	
	/// <summary>
	/// Accepted only from the host, matching ServerEmote as the sender. With no dialog component,
	/// nothing plays at all, not even the sound or the animation.
	/// </summary>
	private void ClientEmote(HawkNetReader reader, HawkRPCInfo info) {
		if (!info.sender.IsHost) {
			return;
		}
		if (dialog) {
			string emoteKey = reader.ReadString();
			if (emoteDataScriptableObject) {
				EmoteData emoteData = emoteDataScriptableObject.GetEmoteData(emoteKey);
				if (emoteData != null) {
					if (!emoteData.emoteTextLocalized.IsEmpty) {
						string text = emoteData.emoteTextLocalized.GetLocalizedString();
						if (!string.IsNullOrEmpty(text)) {
							List<NPCDialogLineData> list = new List<NPCDialogLineData>();
							NPCDialogLineData lineData = default(NPCDialogLineData);
							// The emote's angry flag picks the line style, and the single line
							// interrupts and clears any dialog that is playing.
							lineData.lineType = (!emoteData.emoteAngry) ? NPCDialogLineType.Normal : NPCDialogLineType.Angry;
							lineData.SetText(text);
							list.Add(lineData);
							dialog.PlayDialog(list, NPCDialogType.Interrupt, bClearPrevious: true, this);
						}
					}
					if (!string.IsNullOrEmpty(emoteData.emoteSound)) {
						RuntimeManager.PlayOneShotAttached(emoteData.emoteSound, GetPlayerBody().gameObject);
					}
					if (playerCharacterAnimController) {
						emoteData.PlayEmote(playerCharacterAnimController);
					}
				}
			}
		}
	}
	
	private void ServerEmote(HawkNetReader reader, HawkRPCInfo info) {
		if (!networkObject.IsServer()) {
			return;
		}
		// Lets the owning peer or the host trigger an emote; requests from any other peer are
		// dropped before the key is read.
		if (
			networkObject.GetOwner() != info.sender && 
			!info.sender.IsHost
		) {
			return;
		}
		networkObject.SendRPC(RPC_CLIENT_EMOTE, RPCRecievers.All, reader.ReadString());
	}
}
