/*
 * Gives each local player inside a trigger area a sleep level that rises every frame unless
 * something keeps the player awake, shows that level through a per-player UI, and sends the player
 * to sleep when it reaches one. The update coroutine runs only while at least one local player is
 * inside; the trigger's first-enter and last-exit events start and stop it. At full sleep the
 * server is asked to respawn the character. It checks that the sender owns the character, ragdolls
 * it for four seconds, tells the owner, and then respawns it at the clock or normally.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class DreamAlarmClockSleepArea : HawkNetworkBehaviour
{
	[SerializeField]
	private float fallSleepOutsideClockMul = 1f;

	[SerializeField]
	private float wakeupNearClockMul = 3f;

	[SerializeField]
	private AssetReference dreamCastleUIPrefab;

	[SerializeField]
	private WobblyPlayerCharacterTrigger characterTrigger;

	[SerializeField]
	private WobblyPlayerCharacterTrigger safeZoneTrigger;

	[SerializeField]
	private DreamPuzzleSystem spawner;

	private byte RPC_SERVER_PLAYER_SLEEP_RESPAWN;

	private byte RPC_CLIENT_PLAYER_GONE_TO_SLEEP;

	/// <summary>
	/// One entry per local player inside. The value stays null until the UI loads, and the load
	/// callback uses the key's presence to tell whether the player is still inside.
	/// </summary>
	private Dictionary<PlayerCharacter, UIDreamCastle> localUIInstances = new Dictionary<PlayerCharacter, UIDreamCastle>();

	private List<DreamAlarmClockPlayerData> playerSleepData = new List<DreamAlarmClockPlayerData>();

	private Coroutine updateSleepAreaCoroutine;

	/// <summary>
	/// Players kept awake wherever they stand; an entry is removed when its character is destroyed.
	/// </summary>
	private HashSet<PlayerCharacter> ignorePlayers = new HashSet<PlayerCharacter>();

	public System.Action<PlayerCharacter> onRequestedSleep;

	public System.Action<PlayerController> onPlayerGoneToSleep;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_SERVER_PLAYER_SLEEP_RESPAWN = networkObject.RegisterRPC(ServerPlayerSleepRespawn);
		RPC_CLIENT_PLAYER_GONE_TO_SLEEP = networkObject.RegisterRPC(ClientPlayerGoneToSleep);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		// Players already inside before the events are hooked raise no enter event, so they are
		// handled here first.
		List<PlayerCharacter> overlappingLocalPlayers = characterTrigger.GetOverlappingLocalPlayers();
		if (overlappingLocalPlayers.Count > 0)
		{
			OnFirstLocalPlayerEnter(overlappingLocalPlayers[0]);
			foreach (PlayerCharacter item in overlappingLocalPlayers)
			{
				OnLocalPlayerEnter(item);
			}
		}
		characterTrigger.onFirstLocalPlayerEnter += OnFirstLocalPlayerEnter;
		characterTrigger.onLastLocalPlayerExit += OnLastLocalPlayerExit;
		characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;
		characterTrigger.onLocalPlayerExit += OnLocalPlayerExit;
		spawner.onClockSpawned += OnClockSpawned;
	}

	private void OnClockSpawned(DreamAlarmClock alarmClock)
	{
		foreach (KeyValuePair<PlayerCharacter, UIDreamCastle> localUIInstance in localUIInstances)
		{
			if (localUIInstance.Value)
            {
				localUIInstance.Value.SetClock(alarmClock);
            }
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		// Copied to an array because RemoveIgnorePlayer edits the set while it is being walked.
		foreach (PlayerCharacter playerCharacter in ignorePlayers.ToArray())
		{
			if (playerCharacter)
            {
				RemoveIgnorePlayer(playerCharacter);
            }
		}
	}

	private void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
	{
		DreamAlarmClockPlayerData dreamAlarmClockPlayerData = new DreamAlarmClockPlayerData();
		dreamAlarmClockPlayerData.playerCharacter = playerCharacter;
		playerSleepData.Add(dreamAlarmClockPlayerData);
		PlayerController playerController = playerCharacter.GetPlayerController();
		if (playerController)
		{
			localUIInstances.Add(playerCharacter, null);
			if (dreamCastleUIPrefab.RuntimeKeyIsValid())
			{
				PlayerControllerUI playerControllerUI = playerController.GetPlayerControllerUI();
				if (playerControllerUI)
				{
					playerControllerUI.CreateUIOnGameplayCanvas(dreamCastleUIPrefab, delegate(UIElement x)
					{
						if (x)
						{
							// The player left before the UI finished loading, so the new instance
							// is released at once.
							if (!localUIInstances.ContainsKey(playerCharacter))
							{
								AddressablesHelper.DestroyRelease(x.gameObject);
							}
							else
							{
								UIDreamCastle uIDreamCastle = x as UIDreamCastle;
								if (uIDreamCastle)
								{
									DreamAlarmClock dreamAlarmClock = spawner.GetDreamAlarmClock();
									if (dreamAlarmClock)
									{
										uIDreamCastle.SetClock(dreamAlarmClock);
									}
									localUIInstances[playerCharacter] = uIDreamCastle;
									uIDreamCastle.Show();
								}
							}
						}
					});
				}
			}
		}
	}

	private void OnLocalPlayerExit(PlayerCharacter playerCharacter)
	{
		// Dropping the entry means a player who leaves and comes back starts again at sleep zero.
		playerSleepData.RemoveAll((DreamAlarmClockPlayerData x) => x.playerCharacter == playerCharacter);
		if (localUIInstances.TryGetValue(playerCharacter, out var value))
		{
			if (value)
			{
				AddressablesHelper.DestroyRelease(value.gameObject);
			}
			localUIInstances.Remove(playerCharacter);
		}
	}

	private void OnFirstLocalPlayerEnter(PlayerCharacter playerCharacter)
	{
		// Stopping first keeps only one update loop if the first-enter event fires again.
		if (updateSleepAreaCoroutine != null)
		{
			StopCoroutine(updateSleepAreaCoroutine);
		}
		updateSleepAreaCoroutine = StartCoroutine(UpdateSleepArea());
	}

	private void OnLastLocalPlayerExit(PlayerCharacter playerCharacter)
	{
		if (updateSleepAreaCoroutine != null)
		{
			StopCoroutine(updateSleepAreaCoroutine);
			updateSleepAreaCoroutine = null;
		}
	}

	public void AddIgnorePlayer(PlayerCharacter playerCharacter)
	{
		if (!ignorePlayers.Contains(playerCharacter))
		{
			ignorePlayers.Add(playerCharacter);
			playerCharacter.onDestroy.AddCallback(OnIgnorePlayerDestroyed);
		}
	}

	public void RemoveIgnorePlayer(PlayerCharacter playerCharacter)
	{
		ignorePlayers.Remove(playerCharacter);
		playerCharacter.onDestroy.RemoveCallback(OnIgnorePlayerDestroyed);
	}

	private void OnIgnorePlayerDestroyed(HawkNetworkBehaviour networkBehaviour)
	{
		PlayerCharacter playerCharacter = networkBehaviour as PlayerCharacter;
		if (playerCharacter)
		{
			RemoveIgnorePlayer(playerCharacter);
		}
	}

	private IEnumerator UpdateSleepArea()
	{
		while (true)
		{
			yield return null;
			if (spawner)
			{
				// Walks backwards because a player who falls asleep is removed from the list
				// during the loop.
				for (int i = playerSleepData.Count - 1; i >= 0; i--)
				{
					DreamAlarmClockPlayerData dreamAlarmClockPlayerData = playerSleepData[i];
					PlayerCharacter playerCharacter = dreamAlarmClockPlayerData.playerCharacter;
					if (!playerCharacter)
					{
						continue;
					}
					// A player counts as awake in the safe zone, when ignored, during their
					// cutscene, in bed, or within the clock's radius while it still has time.
					bool bAwake = safeZoneTrigger.ContainsPlayer(playerCharacter) || ignorePlayers.Contains(playerCharacter);
					bAwake |= UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerCharacter.GetPlayerController());
					bAwake |= playerCharacter.IsInBed();
					if (!bAwake)
					{
						DreamAlarmClock dreamAlarmClock = spawner.GetDreamAlarmClock();
						if (dreamAlarmClock && dreamAlarmClock.GetSecondsLeft() > 0f && Vector3.Distance(dreamAlarmClock.transform.position, playerCharacter.GetCenterFeetPosition()) <= dreamAlarmClock.GetClockRadius())
						{
							bAwake = true;
						}
					}
					if (bAwake)
					{
						// Example: with the defaults, sleep rises from 0 to 1 in one second away
						// from the clock and falls from 1 to 0 in a third of a second while awake.
						dreamAlarmClockPlayerData.sleepValue -= Time.deltaTime * wakeupNearClockMul;
					}
					else
					{
						dreamAlarmClockPlayerData.sleepValue += Time.deltaTime * fallSleepOutsideClockMul;
					}
					dreamAlarmClockPlayerData.sleepValue = Mathf.Clamp01(dreamAlarmClockPlayerData.sleepValue);
					if (dreamAlarmClockPlayerData.sleepValue >= 1f)
					{
						// Removed so the request is sent once; the player gets a new entry only by
						// entering the area again.
						playerSleepData.RemoveAt(i);
						onRequestedSleep?.Invoke(playerCharacter);
						// Sent to both the server and the owner, but ServerPlayerSleepRespawn acts
						// only on the server.
						networkObject.SendRPC(RPC_SERVER_PLAYER_SLEEP_RESPAWN, RPCRecievers.Server | RPCRecievers.Owner, playerCharacter.networkObject.GetNetworkID());
					}
					if (localUIInstances.TryGetValue(playerCharacter, out var value) && value)
					{
						value.SetSleepFade(dreamAlarmClockPlayerData.sleepValue);
					}
				}
			}
		}
	}

	private IEnumerator ServerSleepingPlayerRespawn(PlayerCharacter playerCharacter)
	{
		if (playerCharacter)
		{
			PlayerCharacterInput playerCharacterInput = playerCharacter.GetPlayerCharacterInput();
			if (playerCharacterInput)
			{
				playerCharacterInput.DisableControls(playerCharacter.GetPlayerController());
			}
			// The bed state and a locked ragdoll hold the character still during the four-second
			// wait.
			playerCharacter.SetIsInBed(bIsInBed: true, CharacterBedMode.None);
			RagdollController ragdollController = playerCharacter.GetRagdollController();
			if (ragdollController)
			{
				ragdollController.Ragdoll();
				ragdollController.LockRagdollState();
			}
		}
		yield return new WaitForSeconds(4f);
		if (playerCharacter)
		{
			PlayerController playerController = playerCharacter.GetPlayerController();
			if (playerController)
			{
				networkObject.SendRPC(RPC_CLIENT_PLAYER_GONE_TO_SLEEP, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
				// The player respawns at the clock only if it is at least 10 units from its spawn
				// point and still has time; otherwise a normal respawn is requested.
				if (spawner && spawner.GetClockDistanceFromSpawn() >= 10f)
				{
					DreamAlarmClock dreamAlarmClock = spawner.GetDreamAlarmClock();
					if (dreamAlarmClock && dreamAlarmClock.GetSecondsLeft() > 0f)
					{
						BaseGamemode gamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
						if (gamemode)
						{
							gamemode.DestroyPlayerCharacter(playerController);
							gamemode.SpawnPlayerCharacter(playerController, null, dreamAlarmClock.transform);
						}
					}
					else
					{
						playerController.ClientRequestRespawn();
					}
				}
				else
				{
					playerController.ClientRequestRespawn();
				}
			}
		}
	}

	private void ClientPlayerGoneToSleep(HawkNetReader reader, HawkRPCInfo info)
	{
		// Only the peer that controls this player raises the event.
		PlayerController playerControllerByNetworkID = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
		if (playerControllerByNetworkID && playerControllerByNetworkID.IsLocal())
		{
			onPlayerGoneToSleep?.Invoke(playerControllerByNetworkID);
		}
	}

	private void ServerPlayerSleepRespawn(HawkNetReader reader, HawkRPCInfo info)
	{
		if (networkObject.IsServer())
		{
			PlayerCharacter playerCharacterByNetworkID = UnitySingleton<GameInstance>.Instance.GetPlayerCharacterByNetworkID(reader.ReadUInt32());
			// Only the character's owner may ask for that character to be put to sleep.
			if (playerCharacterByNetworkID && playerCharacterByNetworkID.networkObject.GetOwner() == info.sender)
			{
				StartCoroutine(ServerSleepingPlayerRespawn(playerCharacterByNetworkID));
			}
		}
	}
}
