/*
 * Moves a player between the surface and a sewer area through a networked grate. A local
 * interaction either plays a locked dialog, or starts a local cutscene with a screen fade and
 * sends the server an enter request. The server checks the sender and tracks the player in a set.
 * It opens the door if this is the first player, freezes input and waits for the camera focus and
 * the fade. It then spawns the player at the grate or in the loaded sewer world, and tells the
 * owning client to end its cutscene. ExitSewer runs the same path back to grateSpawnPoint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.SceneManagement;

[ExecuteInEditMode, ExecuteAlways]
public class SewerGrate : HawkNetworkBehaviour
{
	protected override void Awake()
	{
		base.Awake();
	}

	protected override void OnValidate()
	{
		base.OnValidate();
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
	}
	
	
	
	/// <summary>
	/// RPC ids come from registration order here; ClientRequestEnter is registered with
	/// RPCValidateMask.Server because only the server sends it, at the end of ServerCutscene.
	/// </summary>
	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_SERVER_REQUEST_ENTER = networkObject.RegisterRPC(ServerRequestEnter);
		RPC_CLIENT_REQUEST_ENTER = networkObject.RegisterRPC(ClientRequestEnter, RPCValidateMask.Server);
		
		RPC_CLIENT_SET_DOOR_OPEN = networkObject.RegisterRPC(ClientSetDoorOpen);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		
		// Interaction hooks are attached in NetworkStart, once networkObject exists, since
		// EnterSewer_Internal bails out while it is null.
		actionInteract.onInteract += OnInteract;
		actionInteract.isAllowedToInteract.AddCallback(IsAllowedToInteract);
	}



	/// <summary>
	/// Requirements gate entry: when they are unmet the player only sees lockedDialog as a simple
	/// cutscene, and no request reaches the server.
	/// </summary>
	private void OnInteract(PlayerController playerController)
	{
		if (isUnlockedRequirements.IsRequirementsMet())
		{
			EnterSewer(playerController);
		}
		else
		{
			StartCoroutine(Dialog(playerController, lockedDialog));
		}
	}

	private IEnumerator Dialog(PlayerController controller, MissionDialogScriptableObject dialog)
	{
		yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, new List<PlayerController> { controller }, null, dialog);
	}

	
	
	private void EnterSewer(PlayerController playerController)
	{
		EnterSewer_Internal(playerController, false);
	}

	public void ExitSewer(PlayerController playerController)
	{
		EnterSewer_Internal(playerController, true);
	}
	
	/// <summary>
	/// Client side of both directions: bReturnToGrate false enters the sewer, true respawns at
	/// grateSpawnPoint. Only the local player's controller may start it, and not while that player
	/// is already in a cutscene, which also keeps repeated presses from stacking requests.
	/// </summary>
	private void EnterSewer_Internal(PlayerController playerController, bool bReturnToGrate)
	{
		if (!playerController || !playerController.IsLocal())
		{
			return;
		}
		
		if (UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerController))
		{
			return;
		}

		if (networkObject == null)
		{
			return;
		}

		UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, playerController, false);
		// The local coroutine runs up to its first wait and then continues alongside the RPC
		// below, so the fade and the server's processing overlap; the cutscene is ended later by
		// ClientRequestEnter.
		StartCoroutine(Cutscene());
		
		IEnumerator Cutscene()
		{
			if (cameraFocus)
			{
				yield return new WaitForSeconds(cameraFocus.GetDuration());
			}

			if (bUseScreenFade && playerController)
			{
				PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
				if (playerBasedUI)
				{
					UIPlayerBasedEffectsCanvas uiEffectsCanvas = playerBasedUI.GetUIEffectsCanvas();
					if (uiEffectsCanvas)
					{
						UIPlayerBasedEffectsFade uiPlayerBasedEffectsFade = uiEffectsCanvas.GetFadeCircleEffect();
						if (uiPlayerBasedEffectsFade)
						{
							// Fades to black over ScreenFadeTime; the server waits at least that
							// long plus ScreenFadeTimeDelay before moving the player, so the swap
							// happens behind the fade.
							uiPlayerBasedEffectsFade.Fade_In(ScreenFadeTime, Color.black);
							if (bReturnToGrate)
							{
								if (!string.IsNullOrEmpty(preExitSewer2DSound))
								{
									RuntimeManager.PlayOneShot(preExitSewer2DSound);
								}
							}
							else
							{
								if (!string.IsNullOrEmpty(preEnter2DSound))
								{
									RuntimeManager.PlayOneShot(preEnter2DSound);
								}
							}
						}
					}
				}
			}
		}
		
		uint requestID = playerController.networkObject.GetNetworkID();
        
		
		// ServerRequestEnter reads the network id first and then the bool, in this order.
		networkObject.SendRPC(RPC_SERVER_REQUEST_ENTER, RPCRecievers.Server
			, requestID, bReturnToGrate);
	}
	
	/// <summary>
	/// With fade on, the server waits 3 + 1 = 4 seconds from the start of ServerCutscene before
	/// spawning.
	/// </summary>
	private const float ScreenFadeTimeDelay = 1f;
	private const float ScreenFadeTime = 3f;
    
	private byte RPC_SERVER_REQUEST_ENTER;
	private byte RPC_CLIENT_REQUEST_ENTER;
	private byte RPC_CLIENT_SET_DOOR_OPEN;

	
	
	
	
	/// <summary>
	/// Does nothing when the Animation or either clip is unassigned; CrossFade looks clips up by
	/// name, so both clips have to be on the Animation component.
	/// </summary>
	private void SetDoorOpen_Internal(bool bOpen)
	{
		if (animation && openAnimation && closeAnimation)
		{
			animation.CrossFade(bOpen ? openAnimation.name : closeAnimation.name);
		}	
	}

	/// <summary>
	/// Server-only: replicates the door state to all receivers and applies it locally;
	/// ClientSetDoorOpen ignores the RPC on the server so the host does not animate twice.
	/// </summary>
	private void ServerSetDoorOpen(bool bOpen)
	{
		if (networkObject == null) { return; }
		if (!networkObject.IsServer()) { return; }
		
		networkObject.SendRPC(RPC_CLIENT_SET_DOOR_OPEN, true, RPCRecievers.All, bOpen);
		SetDoorOpen_Internal(bOpen);
	}
	
	
	
	

	/// <summary>
	/// Runs once per player on the server. ServerRequestEnter adds the player to
	/// serverPlayingCutscenes before starting it, so a count of 1 means this is the only player
	/// using the grate right now.
	/// </summary>
	private IEnumerator ServerCutscene(PlayerController playerController, bool bReturn)
	{
		float time;
		// If the door animation is still playing, for example still closing from a previous use,
		// it is left alone rather than restarted.
		if (animation && animation.isPlaying)
		{
		}
		else if(serverPlayingCutscenes.Count == 1)
		{
			ServerSetDoorOpen(true);
		}
		// Timestamp for the fade wait below; it is taken before the camera focus wait, so that
		// wait counts toward the 4 seconds.
		time = Time.time;
		
		if (playerController)
		{
			PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
			if (playerControllerInputManager)
			{
				playerControllerInputManager.ResetPlayerInput();
				// Input and respawn are locked with this grate as the key and released with the
				// same key after spawning.
				playerControllerInputManager.DisablePlayerTransformInput(this);
			}
			
			playerController.SetAllowedToRespawn(this, false);
			
			if (cameraFocus)
			{
				playerController.SetOwnerCameraFocus(cameraFocus);
				yield return new WaitForSeconds(cameraFocus.GetDuration());
			}
		}
		
		// With fade on, waits until the door animation has finished and at least 4 seconds have
		// passed since time. For example, starting at t=10 with a 2 second camera focus, it
		// resumes no earlier than t=14. With fade off it continues at once.
		yield return new WaitUntil(() => !bUseScreenFade || ((!animation || !animation.isPlaying) && Time.time - time >= ScreenFadeTime + ScreenFadeTimeDelay));

		bool bPlayerSpawned = false;
		if (playerController)
		{
			if (bReturn)
			{
				if (UnitySingleton<GameInstance>.Instance.GetGamemode())
				{
					UnitySingleton<GameInstance>.Instance.GetGamemode().SpawnPlayerCharacter(playerController, delegate(PlayerCharacter x)
		            {
			            bPlayerSpawned = true;
		            }, grateSpawnPoint);
				}
			}
			else
			{
				// LoadWorld ends once the sewer is loaded and EnterPlayer has been called; the
				// spawn callback can fire later.
				yield return LoadWorld(playerController, delegate(PlayerCharacter x)
				{
					bPlayerSpawned = true;
				});

			}

		}

		// Also ends if the controller is destroyed meanwhile, so a player leaving mid-transition
		// does not hold the coroutine or the door.
		yield return new WaitUntil(() => !playerController || bPlayerSpawned);
		if (playerController)
		{
			PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
			if (playerControllerInputManager)
			{
				playerControllerInputManager.EnablePlayerTransformInput(this);
			}
			playerController.SetAllowedToRespawn(this, true);
			
			{
				uint requestID = playerController.networkObject.GetNetworkID();
				// Sent only to the owning client, which stops its cutscene and fades back in.
				networkObject.SendRPC(RPC_CLIENT_REQUEST_ENTER, playerController.networkObject.GetOwner(), requestID);
			}
			
			playerController.SetOwnerCameraFocusPlayer();
		}
		// The door closes only after the last concurrent player has finished.
		serverPlayingCutscenes.Remove(playerController);
		if (serverPlayingCutscenes.Count == 0)
		{
			ServerSetDoorOpen(false);
		}
	}
	
	/// <summary>
	/// Prefers the SewerGrateWorld prefab; the scene address is used only when the prefab yields no
	/// instance. Either way the sewer scene is told that grateIndex leads to this grate, and then
	/// it spawns the controller at its matching spawn.
	/// </summary>
	private IEnumerator LoadWorld(PlayerController controller
		, Action<PlayerCharacter> onPlayerSpawned
		)
	{
		yield return worldPrefab.Load();
		
		if (worldPrefab.GetInstance())
		{
			SewerGrateScene sewerGrateScene = worldPrefab.GetInstance().GetComponentInChildren<SewerGrateScene>();
			if (sewerGrateScene)
			{
				sewerGrateScene.ServerSetSewerGrate(grateIndex, this);
				
				
				sewerGrateScene.EnterPlayer(grateIndex, controller, onPlayerSpawned);
			}
			else
			{
				Debug.LogError(worldPrefab.GetInstance() + " doesn't have a " + nameof(SewerGrateScene) + " component");
			}
		}
		else if (!string.IsNullOrEmpty(sceneAddress))
		{
			if (UnitySingleton<WorldManager>.Instance)
			{
				LoadUnloadSceneData sceneLoad = new LoadUnloadSceneData(sceneAddress, true, LoadSceneMode.Additive);
				bool bLoaded = false;
				// A false result from LoadSpecialScene is treated as nothing to wait for, so the
				// wait below then depends only on the scene being valid with root objects.
				if (!UnitySingleton<WorldManager>.Instance.LoadSpecialScene(sceneLoad))
				{
					bLoaded = true;
				}
    			
				sceneLoad.complete += data => 
				{
					bLoaded = true;
				};
    			
				yield return new WaitUntil(() =>
				{ 
					return bLoaded && sceneLoad.GetLoadedScene().IsValid() && sceneLoad.GetLoadedScene().rootCount > 0;
				});

				Scene scene = sceneLoad.GetLoadedScene();
				
				if (controller)
				{
					// Searches the roots, including inactive children, and caches the found scene
					// in grateScene. If its networkObject is not assigned yet, registering this
					// grate is deferred until networkPost fires, but the player is spawned right
					// away.
					foreach (GameObject i in scene.GetRootGameObjects())
					{
						SewerGrateScene grateScene = i.GetComponentInChildren<SewerGrateScene>(true);
						if (grateScene)
						{
							this.grateScene = grateScene;
							if (grateScene.networkObject == null)
							{
								HawkNetworkBehaviour hawkNetworkBehaviour = grateScene.GetComponent<HawkNetworkBehaviour>();
								if (hawkNetworkBehaviour)
								{
									hawkNetworkBehaviour.networkPost.AddCallback(x =>
									{
										if (grateScene)
										{
											grateScene.ServerSetSewerGrate(grateIndex, this);
										}
									});
								}
							}
							else
							{
								grateScene.ServerSetSewerGrate(grateIndex, this);
							}
							
							grateScene.EnterPlayer(grateIndex, controller, onPlayerSpawned);
							yield break;
						}
					}
				}
				
				// Reached when there is no controller or no root holds a SewerGrateScene; falls
				// back to the scene cached by an earlier load.
				if (grateScene)
				{
					grateScene.EnterPlayer(grateIndex, controller, onPlayerSpawned);
				}
				else
				{
					Debug.LogError(sceneAddress + " doesn't have a " + nameof(SewerGrateScene) + " component");
				}
			}
			else
			{
				Debug.LogError("No " + nameof(WorldManager));
			}
		}
		else
		{
			Debug.LogError("No scene or world prefab " + gameObject.name);
		}
	}
	

	
	private void ClientSetDoorOpen(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server has already applied this state in ServerSetDoorOpen.
		if (networkObject.IsServer()) { return; }
		
		bool bOpen = reader.ReadBoolean();
		SetDoorOpen_Internal(bOpen);
	}
	
	/// <summary>
	/// Only the local player reacts: it ends the cutscene started in EnterSewer_Internal and fades
	/// back in over ScreenFadeTime.
	/// </summary>
	private void ClientRequestEnter(HawkNetReader reader, HawkRPCInfo info)
	{
		uint requestID = reader.ReadUInt32();
		PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(requestID);
		if (playerController)
		{
			if (playerController.IsLocal())
			{
				UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, playerController);
				
				PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
				if (playerBasedUI)
				{
					UIPlayerBasedEffectsCanvas uiEffectsCanvas = playerBasedUI.GetUIEffectsCanvas();
					if (uiEffectsCanvas)
					{
						UIPlayerBasedEffectsFade uiPlayerBasedEffectsFade = uiEffectsCanvas.GetFadeCircleEffect();
						if (uiPlayerBasedEffectsFade && bUseScreenFade)
						{
							uiPlayerBasedEffectsFade.Fade_Out(ScreenFadeTime);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Accepts a request only from the client that owns that player, or from the host. A player
	/// already in serverPlayingCutscenes is ignored, so duplicate requests start only one
	/// ServerCutscene.
	/// </summary>
	private void ServerRequestEnter(HawkNetReader reader, HawkRPCInfo info)
	{
		uint requestID = reader.ReadUInt32();
		PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(requestID);
		if (playerController)
		{
			if (playerController.networkObject.GetOwner() == info.sender || info.sender.IsHost)
			{
				if (serverPlayingCutscenes.Contains(playerController))
				{
					return;
				}
				
				
				bool bReturnToGrate = reader.ReadBoolean();
				
				
				
				serverPlayingCutscenes.Add(playerController);
				StartCoroutine(ServerCutscene(playerController, bReturnToGrate));
			}
		}
	}

	
	
	/// <summary>
	/// When false, clients skip the fade and the server skips the fade wait.
	/// </summary>
	[SerializeField]
	private bool bUseScreenFade = true;
	[SerializeField]
	private SewerGrateWorld worldPrefab;
	[SerializeField]
	private string sceneAddress;
	
	[SerializeField]
	private ActionInteractBasic actionInteract;
	[SerializeField]
	private CameraFocusTransition cameraFocus;
	
	[SerializeField, EventRef]
	private string preEnter2DSound;
    
	[SerializeField, EventRef]
	private string preExitSewer2DSound;

	[SerializeField]
	private PlayerCharacterSpawnPoint grateSpawnPoint;
	
	
	[SerializeField]
	private UnityEngine.Animation animation;
	[SerializeField]
	private AnimationClip openAnimation;
	[SerializeField]
	private AnimationClip closeAnimation;
	/// <summary>
	/// Has to match a SewerGrateSceneSpawn index in the sewer scene, and is the key this grate is
	/// stored under there.
	/// </summary>
	[SerializeField]
	private byte grateIndex;

	
	[SerializeField]
	private PredicateComponent[] interactablePredicates;
	/// <summary>
	/// The last SewerGrateScene found in a loaded scene, reused when a later load finds none.
	/// </summary>
	private SewerGrateScene grateScene;
	
	/// <summary>
	/// Server-side set of players mid-transition; the door stays open while it is non-empty.
	/// </summary>
	private HashSet<PlayerController> serverPlayingCutscenes = new HashSet<PlayerController>();
	[SerializeField]
	private MissionDialogScriptableObject lockedDialog;

	[SerializeField]
	private MissionCommonComponentRequirements isUnlockedRequirements;
	
	/// <summary>
	/// True only when every predicate holds; a null or empty array allows interaction.
	/// </summary>
	private bool IsAllowedToInteract(PlayerController controller)
	{
		bool bInteractable = true;
		if (interactablePredicates != null)
		{
			for (int i = 0; i < interactablePredicates.Length; i++)
			{
				if (!interactablePredicates[i].IsTrue())
				{
					bInteractable = false;
				}
			}
		}

		return bInteractable;
	}
}
