/*
 * Lets extra local players join and leave a networked session in splitscreen. Each Rewired player
 * gets a slot in a list that maps it to its PlayerController, where null means not joined yet.
 * LateUpdate shows the join prompt for every unjoined player with an active controller, and opens
 * the save-slot selector when they press join. The selector's callback claims a free local id and
 * sends a join request, which the server (or the host directly) answers by spawning a controller;
 * a dropout request takes the reverse path. The server also records joined local players by
 * connection, so ServerSpawnAllLocalPlayers can respawn any that lack a controller.
 */
using System.Collections.Generic;
using Unity.Collections;
using HawkNetworking;
using UnityEngine;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.Scene)]
public class LocalPlayerManager : UnitySingleton<LocalPlayerManager>
{
	private const byte LocalPlayerConnectMessageId = 105;
	private const byte LocalPlayerJoinedMessageId = 106;
	private const byte LocalPlayerDisconnectMessageId = 107;

	// Key: Rewired Player, Value: Game's player controller
	private List<KeyValuePair<Rewired.Player, PlayerController>> players = new List<KeyValuePair<Rewired.Player, PlayerController>>();

	// Server-side players
	private JoinedLocalPlayers serverJoinedLocalPlayers = new JoinedLocalPlayers();
	private UIConstantCanvas constantCanvas;
	private UISaveSystemCanvas saveSystemInstance;
	private BaseGamemode gamemode;

	private bool bSplitscreenEnabled = true;

	/// <summary>
	/// Holds whether the player selector was showing at the end of the last LateUpdate.
	/// </summary>
	private bool bShowingSaveSystemPrev = false;

	/// <summary>
	/// Static, so the chosen slot for each local id outlives this scene-scoped manager.
	/// </summary>
	private static Dictionary<int, int> LocalPlayerPlayerSelect = new Dictionary<int, int>();

	protected override void Awake()
	{
		base.Awake();

		constantCanvas = UnitySingleton<UIConstantCanvas>.Instance;

		// Every Rewired player starts with a null controller, meaning it is free to join.
		int rewiredPLayerCount = Rewired.ReInput.players.Players.Count;
		for (int i = 0; i < rewiredPLayerCount; ++i)
		{
			players.Add(new KeyValuePair<Rewired.Player, PlayerController>(Rewired.ReInput.players.GetPlayer(i), null));
		}

		gamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
	}

	private void OnEnable()
	{
		// The events are static, so they are removed again in OnDisable to keep a disabled manager
		// from being called.
		WobblyNetworkManager.onMessageRecieved += OnMessageRecieved;
		WobblyNetworkManager.onServerPlayerDisconnected += OnServerPlayerDisconnected;
		WobblyNetworkManager.onServerDisconnected += OnServerDisconnected;

		SceneManager.sceneLoaded += OnSceneLoaded;
	}

	private void OnDisable()
	{
		WobblyNetworkManager.onMessageRecieved -= OnMessageRecieved;
		WobblyNetworkManager.onServerPlayerDisconnected -= OnServerPlayerDisconnected;
		WobblyNetworkManager.onServerDisconnected -= OnServerDisconnected;

		SceneManager.sceneLoaded -= OnSceneLoaded;
	}

	private void OnSceneLoaded(Scene scene, LoadSceneMode loadSceneMode)
	{
		// Refreshed on each scene load because LateUpdate does nothing while no gamemode is set.
		gamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
	}

	private void OnServerDisconnected()
	{
		// The server connection is gone, so every recorded local player of every connection is
		// dropped.
		serverJoinedLocalPlayers.RemoveAllLocalPlayers();
	}

	private void OnServerPlayerDisconnected(HawkConnection connection)
	{
		serverJoinedLocalPlayers.RemoveAllLocalPlayers(connection);
	}

	// Replaces KeyValue with passed values
	public void ClientSetLocalPlayer(PlayerController playerController)
	{
		// Finds the list entry by the Rewired player that is bound to the controller's local id;
		// if none matches, nothing changes.
		int localPlayerid = playerController.GetLocalPlayerid();
		Rewired.Player refPlayer = PlatformInstance.Instance.GetRewiredPlayerByLocalID(localPlayerid);
		for (int i = 0; i < players.Count; ++i)
		{
			if (players[i].Key == refPlayer)
			{
				players[i] = new KeyValuePair<Rewired.Player, PlayerController>(refPlayer, playerController);
				return;
			}
		}
	}

	private void LateUpdate()
	{
		if (constantCanvas && gamemode)
		{
			int playerCount = players.Count;
			for (int i = 0; i < playerCount; ++i)
			{
				KeyValuePair<Rewired.Player, PlayerController> keyValuePair = players[i];

				bool bShouldShowPrompt = false;
				Rewired.Player player = keyValuePair.Key;
				// Only players with some controller activity who have no PlayerController yet are
				// candidates to join.
				if (player.controllers.GetLastActiveController() != null && keyValuePair.Value == null)
				{
					if (HasActiveController(player) && IsLocalPlayerAbleToJoin())
					{
						saveSystemInstance = UnitySingleton<UISaveSystemCanvas>.Instance;
						if (!saveSystemInstance)
						{
							// Without the selector canvas the whole pass stops, leaving later
							// players' prompts and bShowingSaveSystemPrev as they were.
							return;
						}

						bShouldShowPrompt = true;
						// The press is ignored when the selector was showing on the previous
						// frame, so input arriving as the selector closes does not open it again.
						if (player.GetButtonDown("UILocalPlayerJoin") == true && !bShowingSaveSystemPrev)
						{
							saveSystemInstance.ShowPlayerSelector((int slotSelected) => {
								if (player != null)
								{
									// The free local id is picked when a slot is confirmed, not
									// when the button is pressed.
									int localId = GetAvaliableLocalId();
									if (localId == -1) { Debug.LogError("Something has gone wrong with splitscreen"); return; }
									PlatformInstance.Instance.SetRewiredPlayerByLocalID(localId, player);

									int prevIndex;
									if (LocalPlayerPlayerSelect.TryGetValue(localId, out prevIndex))
									{
										LocalPlayerPlayerSelect[localId] = slotSelected;
									}
									else
									{
										LocalPlayerPlayerSelect.Add(localId, slotSelected);
									}
								}
								// The join request is sent even when player is null;
								// ClientRequestLocalPlayerJoin then returns at once.
								ClientRequestLocalPlayerJoin(player);
							}, UnitySingleton<GameInstance>.Instance.GetPlayerControllerByLocalID(0));
						}
					}
				}

				if (bShouldShowPrompt)
				{
					constantCanvas.ShowLocalPlayerJoin(player);
				}
				else
				{
					constantCanvas.HideLocalPlayerJoin(player);
				}
			}

			if (saveSystemInstance)
			{
				bShowingSaveSystemPrev = saveSystemInstance.IsShowingPlayerSelect();
			}
			else
			{
				bShowingSaveSystemPrev = false;
			}
		}
	}

	private bool HasActiveController(Rewired.Player player)
	{
		if (player == null) { return false; }
		return player.controllers.GetLastActiveController() != null;
	}

	private bool IsLocalPlayerAbleToJoin()
	{
		// Is splitscreeen globally enabled?
		if (!bSplitscreenEnabled) { return false; }

		// Check connected
		if (UnitySingleton<ArcadeInstance>.Instance.GetLobbyInstance().GetArcadeMode() == ArcadeMode.Game) { return false; }
		
		if(!UnitySingleton<GameInstance>.Instance || !HawkNetworkManager.DefaultInstance.IsConnected()) { return false; }

		int currentPlayers;
		if (HawkNetworkManager.DefaultInstance.IsServer())
		{
			// On the server the larger of connection count and controller count is used, so local
			// players sharing one connection are counted too. With 2 connections and 3
			// controllers, currentPlayers is 3.
			currentPlayers = Mathf.Max(HawkNetworkManager.DefaultInstance.GetCurrentPlayerCount(), UnitySingleton<GameInstance>.Instance.GetPlayerControllers().Count);
		}
		else
		{
			currentPlayers = UnitySingleton<GameInstance>.Instance.GetPlayerControllers().Count;
		}

		// Check full
		HawkServerInformationMessage hawkServerInformationMessage = HawkNetworkManager.DefaultInstance.GetServerInformation();
		// The server's maxPlayers limit is only checked online; offline only the local cap below
		// applies.
		if (!HawkNetworkManager.DefaultInstance.IsOffline() && currentPlayers >= hawkServerInformationMessage.maxPlayers) { return false; }

		// Check max local player count
		if (currentPlayers >= GameInstance.GetMaxAllowedLocalPlayers()) { return false; }

		// Connected & not full
		return true;
	}

	public void SetSplitscreenEnabled(bool bSplitscreenEnabled)
	{
		this.bSplitscreenEnabled = bSplitscreenEnabled;

		if (!bSplitscreenEnabled)
		{
			// Drop any left over players
			UnitySingleton<GameInstance>.Instance.IterateLocalPlayerControllers(x =>
			{
				if (x.IsSplitscreenPlayer())
				{
					// Dropping a splitscreen player here goes through the normal dropout request,
					// which also clears its entry in players.
					ClientRequestLocalPlayerDropout(x);
				}
			});
		}
	}

	/// <summary>
	/// Returns the lowest Rewired player index not used by a local PlayerController, or -1 when all
	/// are taken. With 4 Rewired players and local controllers on ids 0 and 2, the list is reduced
	/// to [1, 3] and 1 is returned.
	/// </summary>
	private int GetAvaliableLocalId()
	{
		List<PlayerController> playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
		int rewiredPlayerCount = Rewired.ReInput.players.playerCount;
		// The Temp allocation is released by the Dispose call before returning.
		NativeList<int> localIdsAvaliable = new NativeList<int>(Allocator.Temp);

		for (int i = 0; i < rewiredPlayerCount; ++i)
		{
			localIdsAvaliable.Add(i);
		}

		for (int i = 0; i < playerControllers.Count; ++i)
		{
			PlayerController playerController = playerControllers[i];

			if (!playerController) { continue; }

			if (!playerController.IsLocal()) { continue; }

			int index = localIdsAvaliable.IndexOf(playerController.GetLocalPlayerid());
			localIdsAvaliable.RemoveAt(index);
		}
		
		int foundLocalId = -1;
		if (localIdsAvaliable.Length > 0)
		{
			foundLocalId = localIdsAvaliable[0];
		}

		localIdsAvaliable.Dispose();

		return foundLocalId;
	}

	#region Network
	/// <summary>
	/// Sorts incoming messages by id: join and dropout requests are server work, the joined reply
	/// is client work.
	/// </summary>
	private void OnMessageRecieved(HawkConnection player, int messageid, System.ArraySegment<byte> data)
	{
		if (messageid == LocalPlayerConnectMessageId)
		{
			ServerRequestLocalPlayerJoin(data, player);
		}
		else if (messageid == LocalPlayerJoinedMessageId)
		{
			ClientLocalPlayerConnected(data);
		}
		else if (messageid == LocalPlayerDisconnectMessageId)
		{
			ServerRequestLocalPlayerDropout(data, player);
		}
	}

	public void ClientRequestLocalPlayerDropout(PlayerController playerController)
	{
		if (playerController == null || !HawkNetworkManager.DefaultInstance.IsConnected()) { return; }

		LocalPlayerMessage localPlayerMessage = new LocalPlayerMessage();
		localPlayerMessage.localPlayerid = playerController.GetLocalPlayerid();
		// The network id lets the server find the exact controller to remove.
		localPlayerMessage.playerControllerid = playerController.networkObject.GetNetworkID();

		// Find and dirty ref
		bool bFound = false;
		for (int i = 0; i < players.Count; ++i)
		{
			KeyValuePair<Rewired.Player, PlayerController> keyValuePair = players[i];
			if (keyValuePair.Value == playerController)
			{
				// The entry is freed locally before the server confirms, so that Rewired player
				// can be offered the join prompt again.
				players[i] = new KeyValuePair<Rewired.Player, PlayerController>(keyValuePair.Key, null);
				bFound = true;
			}
		}

		// Found
		if (bFound)
		{
			if (HawkNetworkManager.DefaultInstance.IsServer())
			{
				// The host handles its own request directly, using its own connection as the
				// sender.
				ServerRequestLocalPlayerDropout(localPlayerMessage.SerializeNonAlloc(), HawkNetworkManager.DefaultInstance.GetMe());
			}
			else
			{
				HawkNetworkManager.DefaultInstance.HawkSendMessageServer(HawkDeliveryMethod.Reliable, LocalPlayerDisconnectMessageId, localPlayerMessage.SerializeNonAlloc());
			}
		}
	}

	private void ClientRequestLocalPlayerJoin(Rewired.Player player)
	{
		if (player == null || !HawkNetworkManager.DefaultInstance.IsConnected()) { return; }
		if (!HawkNetworkManager.DefaultInstance.IsJoinable()) { return; }

		// Request server to spawn this player
		LocalPlayerMessage localPlayerMessage = new LocalPlayerMessage();
		localPlayerMessage.localPlayerid = PlatformInstance.Instance.GetLocalIDFromRewiredPlayer(player);
		// Builds the name from the local player's name plus the Rewired id, e.g. "Name" and id 2
		// give "Name_2".
		localPlayerMessage.displayName = HawkNetworkManager.DefaultInstance.GetMyPlayerName() + "_" + player.id.ToString();
		if (HawkNetworkManager.DefaultInstance.IsServer())
		{
			ServerRequestLocalPlayerJoin(localPlayerMessage.SerializeNonAlloc(), HawkNetworkManager.DefaultInstance.GetMe());
		}
		else
		{
			HawkNetworkManager.DefaultInstance.HawkSendMessageServer(HawkDeliveryMethod.Reliable, LocalPlayerConnectMessageId, localPlayerMessage.SerializeNonAlloc());
		}
	}

	private void ServerRequestLocalPlayerDropout(PlayerController playerController)
	{
		if (playerController == null || playerController.networkObject == null) { return; }

		// Player 1 should NEVER drop out
		if (playerController.GetLocalPlayerid() > 0)
		{
			playerController.networkObject.Destroy();
		}

		// Makes the next LateUpdate treat the selector as having been showing, so a join press in
		// that pass is ignored.
		bShowingSaveSystemPrev = true;
	}

	private void ServerLocalPlayerConnected(HawkConnection player, int localPlayerid, PlayerController newPlayerController)
	{
		if ((player == null) || !HawkNetworkManager.DefaultInstance.IsConnected()) { return; }
		if (!HawkNetworkManager.DefaultInstance.IsServer()) { return; }

		LocalPlayerMessage joinedLocalPlayerMessage = new LocalPlayerMessage();
		joinedLocalPlayerMessage.localPlayerid = localPlayerid;
		joinedLocalPlayerMessage.playerControllerid = newPlayerController.networkObject.GetNetworkID();

		// A host connection is answered with a direct call; any other connection gets a reliable
		// message.
		if (player.IsHost)
		{
			ClientLocalPlayerConnected(joinedLocalPlayerMessage.SerializeNonAlloc());
		}
		else
		{
			HawkNetworkManager.DefaultInstance.HawkSendMessage(HawkDeliveryMethod.Reliable, LocalPlayerJoinedMessageId, joinedLocalPlayerMessage.SerializeNonAlloc(), player);
		}
	}

	public void ServerSpawnAllLocalPlayers()
	{
		List<PlayerController> controllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
		serverJoinedLocalPlayers.IterateOverLocalPlayers((connection, message) =>
		{
			bool bFound = false;
			foreach (PlayerController ingameController in controllers)
			{
				// A recorded player counts as present when some controller has the same owning
				// connection and the same local id.
				if (ingameController.networkObject.GetOwner() == connection && ingameController.GetLocalPlayerid() == message.localPlayerid)
				{
					bFound = true;
					break;
				}
			}

			if (!bFound)
			{
				ServerSpawnLocalPlayer(connection, message);
			}
		});
	}

	private void ServerSpawnLocalPlayer(HawkConnection connection, LocalPlayerMessage message)
	{
		BaseGamemode gamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
		if (gamemode)
		{
			// The controller arrives in a callback; only then is the joined reply sent and the
			// display name set.
			gamemode.SpawnPlayerController(connection, (PlayerController playerController) =>
			{
				if (playerController)
				{
					ServerLocalPlayerConnected(connection, message.localPlayerid, playerController);
					playerController.SetServerPlayerName(message.displayName);
				}
			}, message.localPlayerid);
		}
	}

	private void ClientLocalPlayerConnected(System.ArraySegment<byte> data)
	{
		LocalPlayerMessage joinedPlayerMessage = data.Deserialize<LocalPlayerMessage>();
	}

	// Server-side
	private void ServerRequestLocalPlayerJoin(System.ArraySegment<byte> data, HawkConnection player)
	{
		// Gate-keep on player capacity
		if (!IsLocalPlayerAbleToJoin()) { return; }

		LocalPlayerMessage localPlayerMessage = data.Deserialize<LocalPlayerMessage>();
		// Only local ids above 0 are spawned and recorded; id 0 is the connection's main player.
		if (localPlayerMessage.localPlayerid > 0)
		{
			ServerSpawnLocalPlayer(player, localPlayerMessage);
			serverJoinedLocalPlayers.AddJoinedPlayer(player, localPlayerMessage);
		}
	}

	// Server-side
	private void ServerRequestLocalPlayerDropout(System.ArraySegment<byte> data, HawkConnection player)
	{
		LocalPlayerMessage localPlayerMessage = data.Deserialize<LocalPlayerMessage>();
		if (localPlayerMessage.localPlayerid > 0)
		{
			if (UnitySingleton<GameInstance>.Instance.GetGamemode())
			{
				PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(localPlayerMessage.playerControllerid);
				// The controller must belong to the sending connection, so a connection can only
				// remove its own players.
				if (playerController && playerController.networkObject != null && playerController.networkObject.GetOwner() == player)
				{
					ServerRequestLocalPlayerDropout(playerController);
				}
			}

			// The record is removed even with no gamemode or matching controller, so
			// ServerSpawnAllLocalPlayers won't bring the player back.
			serverJoinedLocalPlayers.RemoveJoinedPlayer(player, localPlayerMessage);
		}
	}
	#endregion

	public static int GetPlayerSelectedSlot(int localPlayerid)
	{
		// Always use player 1 selected index for first player
		if (LocalPlayerPlayerSelect.ContainsKey(0))
		{
			// Entry 0 is overwritten from the save manager on every call, so selections made
			// through the selector apply only to ids above 0.
			LocalPlayerPlayerSelect[0] = SaveGameManager.Instance.GetLastSelectedPlayerSlot();
		}
		else
		{
			LocalPlayerPlayerSelect.Add(0, SaveGameManager.Instance.GetLastSelectedPlayerSlot());
		}

		int result;
		// An id with no entry yields 0, the default of result.
		LocalPlayerPlayerSelect.TryGetValue(localPlayerid, out result);
		return result;
	}
}
