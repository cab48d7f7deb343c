/*
 * Runs the storm zone: for each local player inside characterTrigger it blocks respawning and pet
 * summoning, loads a storm overlay through Addressables and runs a per-player coroutine that
 * darkens it by camera position. Falling into waterDeathTrigger damps the body on the server,
 * fades that owner's screen by RPC, respawns them at a hospital point and fades back.
 * ServerReturnToAirport does the same fade and respawn for everyone in the zone, at airport
 * points. uiStormInstance holds the per-player state: entries are added on local enter, filled
 * when the overlay loads and removed on local exit.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

/// <summary>
/// Per-local-player storm state; overrideFade is a floor for the target darkness, set to 1 after
/// hitting the water.
/// </summary>
internal class WeatherResearchStormAreaPlayerData
{
	public UIStormCanvas ui;
	public Coroutine updateCoroutine;
	public PlayerCharacter playerCharacter;
	public float overrideFade;
}

/// <summary>
/// This class handles the return back to the hanger and the storm screen effect
/// </summary>
public class WeatherResearchStormArea : HawkNetworkBehaviour
{
	private byte RPC_CLIENT_FADE;
	private byte RPC_CLIENT_DISABLE_MISSION_DIALOG_WHEN_EXITING;

	[SerializeField] private BaseParticle waterSplashFXPrefab;
	[SerializeField] private WobblyPlayerCharacterTrigger earlyWaterTrigger;
	[SerializeField] private WobblyPlayerCharacterTrigger waterDeathTrigger;
	[SerializeField] private WobblyPlayerCharacterTrigger characterTrigger;
	[SerializeField] private AssetReference stormUIPrefab;
	[SerializeField] private WobblyAudioCameraTrigger insideCyloneTrigger;
	[SerializeField] private Transform fullDarknessTransform;
	/// <summary>
	/// Outer radius around fullDarknessTransform where darkening starts; fullDarknessMax is the
	/// inner radius where it reaches full darkness.
	/// </summary>
	[SerializeField] private float fullDarknessMin = 50f;
	[SerializeField] private float fullDarknessMax = 5f;
	[SerializeField] private PlayerCharacterSpawnPoint[] hospitalSpawnPoints;
	[SerializeField] private PlayerCharacterSpawnPoint[] airportSpawnPoints;
	[SerializeField] private ActionInteractMissionDialog[] disableMissionDialogWhenExiting;

	/// <summary>
	/// Round-robin cursor into hospitalSpawnPoints, wrapped before each use.
	/// </summary>
	private int hospitalSpawnIndex;

	private Dictionary< PlayerCharacter, WeatherResearchStormAreaPlayerData > uiStormInstance = new Dictionary<PlayerCharacter, WeatherResearchStormAreaPlayerData>();
	/// <summary>
	/// Non-null while an airport return runs, so overlapping calls are ignored.
	/// </summary>
	private Coroutine serverReturnToAirportCoroutine;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		// The same fade RPC serves both the airport and the hospital respawn; the server writes
		// the player's network ID and then a bool, and the handler reads them in that order.
		RPC_CLIENT_FADE = networkObject.RegisterRPC(ClientReturnBackToAirport, RPCValidateMask.Owner);
		RPC_CLIENT_DISABLE_MISSION_DIALOG_WHEN_EXITING = networkObject.RegisterRPC(ClientDisableMissionDialogWhenExiting, RPCValidateMask.Owner);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		// Players already inside when the object starts get no enter event, so they are handled
		// here before the handlers are subscribed.
		foreach (PlayerCharacter playerCharacter in characterTrigger.GetOverlappingPlayers())
		{
			OnServerPlayerEntered(playerCharacter);
		}

		characterTrigger.onServerPlayerEnter += OnServerPlayerEntered;
		characterTrigger.onServerPlayerExit += OnServerPlayerExited;

		//Storm UI Effect
		foreach (PlayerCharacter playerCharacter in characterTrigger.GetOverlappingLocalPlayers())
		{
			OnLocalPlayerEnter(playerCharacter);
		}

		characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;
		characterTrigger.onLocalPlayerExit += OnLocalPlayerExit;
		
		waterDeathTrigger.onPlayerEnter += OnPlayerEnterWaterDeathTrigger;
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
	}

	private void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
	{
		PlayerController playerController = playerCharacter.GetPlayerController();
		if (playerController)
		{
			//Make sure we can't respawn for when we die
			if (playerController.IsLocal())
			{
				playerController.SetAllowedToRespawnLocal(this, false);
			}
			
			//Make sure we add an entry otherwise we may get destroyed instance calls for something that isn't added to this dictionary
			uiStormInstance.Add(playerCharacter, new WeatherResearchStormAreaPlayerData());
			
			PlayerControllerUI playerControllerUI = playerController.GetPlayerControllerUI();
			if (playerControllerUI && stormUIPrefab.RuntimeKeyIsValid())
			{
				// Loading is asynchronous: by the time the callback runs, the area or character
				// may be destroyed or the player may have exited and lost the entry, so the
				// instance is kept only if all three still hold and is released otherwise.
				playerControllerUI.CreateUIOnGameplayCanvas(stormUIPrefab, (UIElement uiReference) =>
				{
					if (uiReference)
					{
						if (this && playerCharacter && uiStormInstance.ContainsKey(playerCharacter))
						{
							WeatherResearchStormAreaPlayerData data = uiStormInstance[playerCharacter];

							//Update the screen darkness
							UIStormCanvas stormCanvas = uiReference as UIStormCanvas;
							if (stormCanvas)
							{
								data.playerCharacter = playerCharacter;
								data.ui = stormCanvas;
								// The coroutine runs until the character is destroyed or
								// OnLocalPlayerExit stops it.
								data.updateCoroutine = this.StartCoroutine(UpdatePlayerData(data));
								stormCanvas.Show();
							}
							else
							{
								Addressables.ReleaseInstance(uiReference.gameObject);
							}
						}
						else
						{
							Addressables.ReleaseInstance(uiReference.gameObject);
						}
					}
				});
			}

			PlayerControllerPet petController = playerController.GetPlayerControllerPet();
			if (petController)
			{
				// Summoning is blocked when there is no active pet or the active pet is following;
				// if a pet exists but is not following, nothing is changed.
				bool allowedPet = true;
				
				//Pet is following so we should not allow to specifically summon the pet while in the storm
				Pet pet = petController.GetActivePet();
				if (pet)
				{
					PetMovement petMovement = pet.GetPetMovement();
					if (petMovement && !petMovement.IsPetFollowing())
					{
						allowedPet = false;
					}
				}

				if ( allowedPet )
				{
					petController.ClientSetAllowedPet(this, false, false);
				}
			}
		}
	}

	public void ServerDisableMissionDialogWhenExiting()
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}

		networkObject.SendRPC(RPC_CLIENT_DISABLE_MISSION_DIALOG_WHEN_EXITING, RPCRecievers.All);
	}

	public void ServerReturnToAirport()
	{
		if (serverReturnToAirportCoroutine != null)
		{
			return;
		}

		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}

		serverReturnToAirportCoroutine = StartCoroutine(ServerReturnToAirportEnumertor());
	}

	private IEnumerator ServerReturnToAirportEnumertor()
	{
		// Only players overlapping at this moment are faded and moved; their controllers are kept
		// so the same list drives the respawn and the unfade after the waits.
		List<PlayerCharacter> overlappingPlayers = characterTrigger.GetOverlappingPlayers();
		List<PlayerController> controllers = new List<PlayerController>( overlappingPlayers.Count );

		//Fade the screen for all the players
		foreach ( PlayerCharacter player in overlappingPlayers )
		{
			if (player)
			{
				PlayerController playerController = player.GetPlayerController();
				if (playerController)
				{
					controllers.Add(playerController);
					networkObject.SendRPC(RPC_CLIENT_FADE, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), true);
				}
			}
		}

		// The client fade takes 1 s, so waiting 1.5 s respawns players behind a fully black
		// screen.
		yield return new WaitForSeconds(1.5f);

		BaseGamemode gameMode = UnitySingleton<GameInstance>.Instance.GetGamemode();
		if (gameMode)
		{
			for (int i = 0; i < controllers.Count; ++i)
			{
				PlayerController controller = controllers[i];
				if (controller)
				{
					// Spawn points are reused in turn: with 5 players and 3 points, players get
					// points 0, 1, 2, 0, 1.
					gameMode.SpawnPlayerCharacter(controller, null, airportSpawnPoints[i % airportSpawnPoints.Length], true);
				}
			}
		}

		yield return new WaitForSeconds(1f);

		//Un fade the screen for all the players
		for (int i = 0; i < controllers.Count; ++i)
		{
			PlayerController controller = controllers[i];
			if (controller)
			{
				networkObject.SendRPC(RPC_CLIENT_FADE, controller.networkObject.GetOwner(), controller.networkObject.GetNetworkID(), false);
			}
		}

		// Clearing the handle lets the next ServerReturnToAirport call start a new run.
		serverReturnToAirportCoroutine = null;
	}

	private IEnumerator UpdatePlayerData(WeatherResearchStormAreaPlayerData playerData)
	{
		float darknessValue = 0f;
		while (playerData.playerCharacter)
		{
			yield return null;

			float fadeValue = 0f;

			GameplayCamera gameplayCamera = playerData.playerCharacter.GetGameplayCamera();
			if (gameplayCamera)
			{
				//Darkness when inside the cyclone
				if (insideCyloneTrigger.ContainsCamera(gameplayCamera))
				{
					// Below fullDarknessTransform the screen goes fully dark; above it the fade
					// runs from 0 at fullDarknessMin distance up to 1 at fullDarknessMax.
					Vector3 fullDarkness = gameplayCamera.transform.position - fullDarknessTransform.position;
					if (Vector3.Dot(Vector3.up, fullDarkness.normalized) > 0f)
					{
						float mag = fullDarkness.magnitude;
						// With the defaults 50 and 5 this is 45; a camera 27.5 above gives (27.5 -
						// 5) / 45 = 0.5, so a fadeValue of 0.5, and a camera 5 above gives 1.
						float fadeMinMax = fullDarknessMin - fullDarknessMax;

						if (mag < fullDarknessMin)
						{
							mag -= fullDarknessMax;
							mag /= fadeMinMax;

							fadeValue = (1f - mag);
						}
						else
						{
							fadeValue = 0f;
						}
					}
					else
					{
						fadeValue = 1f;
					}
				}

				//Darkness when falling in water
				if (fadeValue < playerData.overrideFade)
				{
					fadeValue = playerData.overrideFade;
				}
			}

			//Update the darkness
			darknessValue = Mathf.Lerp(darknessValue, fadeValue, Time.deltaTime * 3f);
			if (playerData.ui)
			{
				playerData.ui.SetStormScreenCyclonePercent(darknessValue);
			}
		}
	}

	private void OnLocalPlayerExit(PlayerCharacter playerCharacter)
	{
		//Remove storm UI 
		if (uiStormInstance.TryGetValue(playerCharacter, out WeatherResearchStormAreaPlayerData playerData))
		{
			if (playerData.ui)
			{
				playerData.ui.Hide();
				// Covers the case where the overlay has loaded; if it is still loading, the
				// callback finds no entry and releases it.
				Addressables.ReleaseInstance(playerData.ui.gameObject);
				playerData.ui = null;
			}

			if (playerData.updateCoroutine != null)
			{
				StopCoroutine(playerData.updateCoroutine);
				playerData.updateCoroutine = null;
			}

			uiStormInstance.Remove(playerCharacter);
		}

		//Re allow respawning when leaving the storm area
		if (playerCharacter)
		{
			PlayerController playerController = playerCharacter.GetPlayerController();
			if (playerController)
			{
				if (playerController.IsLocal())
				{
					// Undoes the respawn and pet blocks set on enter, even when no dictionary
					// entry existed.
					playerController.SetAllowedToRespawnLocal(this, true);
				}

				PlayerControllerPet petController = playerController.GetPlayerControllerPet();
				if (petController)
				{
					petController.ClientSetAllowedPet(this, true, false);
				}
			}
		}
	}

	private void OnServerPlayerEntered(PlayerCharacter playerCharacter)
	{
	}

	private void OnServerPlayerExited(PlayerCharacter playerCharacter)
	{
	}

	private void OnPlayerEnterWaterDeathTrigger(PlayerCharacter playerCharacter)
	{
		if (playerCharacter)
		{
			// The trigger raises this on every peer; only the server moves the body and respawns,
			// while each peer darkens its own overlay and plays the splash.
			if (IsServer())
			{
				StartCoroutine(ServerFakeFloat(playerCharacter));
				StartCoroutine(ServerRespawnPlayerAtHospital(playerCharacter.GetPlayerController()));
			}

			if (uiStormInstance.TryGetValue(playerCharacter, out WeatherResearchStormAreaPlayerData playerData))
			{
				// Pins the target darkness at full until the entry is removed on exit.
				playerData.overrideFade = 1f;
			}

			if (waterSplashFXPrefab)
			{
				UnitySingleton<ParticleManager>.Instance.PopPlayPush(waterSplashFXPrefab, playerCharacter.GetHipRigidbody().position, Quaternion.identity);
			}
		}
	}

	private IEnumerator ServerFakeFloat(PlayerCharacter playerCharacter)
	{
		WaitForFixedUpdate waitFixedUpdate = new WaitForFixedUpdate();
		while (playerCharacter)
		{
			yield return waitFixedUpdate;

			PlayerCharacterMovement playerMovement = playerCharacter.GetPlayerCharacterMovement();
			if (playerMovement)
			{
				Rigidbody hip = playerMovement.GetHipRigidbody();
				if (hip)
				{
					// Damping grows with speed: at 10 m/s and a 0.02 s step the factor is 0.02 ×
					// 41 = 0.82, leaving 18% of the velocity; Vector3.Lerp clamps factors above 1
					// to a full stop.
					float slowDown = (hip.velocity.magnitude * 4f) + 1f;
					hip.velocity = Vector3.Lerp(hip.velocity, Vector3.zero, Time.fixedDeltaTime * slowDown);
				}
			}
		}
	}

	private IEnumerator ServerRespawnPlayerAtHospital(PlayerController playerController)
	{
		//Fade the screen
		if (playerController)
		{
			networkObject.SendRPC(RPC_CLIENT_FADE, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), true);
		}

		yield return new WaitForSeconds(2f);

		// Wrapping before indexing keeps the cursor in range; it only advances after the whole 3 s
		// sequence, so players entering the water within that window get the same point.
		hospitalSpawnIndex %= hospitalSpawnPoints.Length;
		PlayerCharacterSpawnPoint hospitalSpawnPoint = hospitalSpawnPoints[hospitalSpawnIndex];

		if ( playerController )
		{
			BaseGamemode gameMode = UnitySingleton<GameInstance>.Instance.GetGamemode();
			if (gameMode)
			{
				gameMode.SpawnPlayerCharacter(playerController, null, hospitalSpawnPoint, true);
			}
		}

		yield return new WaitForSeconds(1f);

		//Un fade the screen
		if (playerController)
		{
			networkObject.SendRPC(RPC_CLIENT_FADE, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), false);
		}

		hospitalSpawnIndex++;
	}

	private void ClientDisableMissionDialogWhenExiting(HawkNetReader reader, HawkRPCInfo info)
	{
		if ( disableMissionDialogWhenExiting != null)
		{
			foreach ( ActionInteractMissionDialog missionDialog in disableMissionDialogWhenExiting )
			{
				if ( missionDialog )
				{
					// Hides the listed dialog objects on every peer; null entries are skipped.
					missionDialog.gameObject.SetActive(false);
				}
			}
		}
	}

	private void ClientReturnBackToAirport(HawkNetReader reader, HawkRPCInfo info)
	{
		uint playerNetID = reader.ReadUInt32();
		PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerNetID);
		// The RPC goes to the owning connection, and the ID check picks which of its controllers
		// is local; a true flag fades to black over 1 s, false fades back.
		if (playerController && playerController.IsLocal())
		{
			PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
			if (playerBasedUI)
			{
				UIPlayerBasedEffectsCanvas ui = playerBasedUI.GetUIEffectsCanvas();
				if (ui)
				{
					UIPlayerBasedEffectsFade fadeUI = ui.GetFadeCircleEffect();
					if (fadeUI)
					{
						if (reader.ReadBoolean())
						{
							fadeUI.Fade_In(1f, Color.black);
						}
						else
						{
							fadeUI.Fade_Out(1f);
						}
					}
				}
			}
		}
	}

	private void OnDrawGizmos()
	{
		if ( fullDarknessTransform )
		{
			Gizmos.color = Color.red;
			// Red marks full darkness at fullDarknessMax, yellow marks where darkening begins at
			// fullDarknessMin.
			Gizmos.DrawWireSphere(fullDarknessTransform.position, fullDarknessMax);

			Gizmos.color = Color.yellow;
			Gizmos.DrawWireSphere(fullDarknessTransform.position, fullDarknessMin);
		}
	}
}
