/*
 * Wraps a HawkNetworkManager in a lazily created singleton that tracks whether the game is
 * offline, hosting or a client. It turns the manager's callbacks into static events, UI prompts,
 * loading screens and scene loads. Awake subscribes the callbacks; HostServer, JoinServer and
 * OfflineMode start only when serverType is None, and OnDisconnect sets it back to None, so each
 * session must end before another begins. A Disconnect request made before a connection exists is
 * remembered and replayed one frame after OnConnect. While connected, Update samples cumulative
 * traffic counters once per second and publishes the differences as per-second rates.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using HawkNetworking;
using Steamworks;
using Steamworks.Data;
using UnityEngine.Events;
using System.Collections.Generic;
using UnityEngine.Localization;
using System.Collections;
using UnityEngine.Localization.Settings;

/**
* The Network Manager handles all information relating to what type of connection the player is currently in. 
* Handling/setting up connections when Join/Hosting server, booting up the engine's networking, statistics,
* disconnects, initial connections and so on. Basiclaly the "Game Mode"
*/
[DisallowMultipleComponent]
[RequireComponent(typeof(HawkMasterTransformSync))]
public class WobblyNetworkManager : MonoBehaviour
{
	/// <summary>
	/// Session mode held in serverType; None is the only state from which a new host, join or
	/// offline session can start.
	/// </summary>
	public enum ServerType
	{
		None,
		Offline,
		Server,
		Client,
		/// <summary>
		/// OnServerCreated skips its scene load for this type.
		/// </summary>
		EditorFakeServer
	}

	/// <summary>
	/// Component type the singleton looks up or adds; it must derive from WobblyNetworkManager or
	/// the casts in TouchInstance throw.
	/// </summary>
	public static Type HawkNetworkManagerType = typeof(WobblyNetworkManagerSteam);
	private static WobblyNetworkManager m_Instance;
	/// <summary>
	/// Set when the application quits; after that, Instance no longer creates an object.
	/// </summary>
	private static bool m_ShuttingDown = false;
	private static object m_Lock = new object();

	public static event Action onServerConnected;
	public static event Action onClientConnected;
	public static event Action onServerDisconnected;
	public static event Action onClientDisconnected;
	public static event Action<HawkConnection> onServerPlayerConnected;
	public static event Action<HawkConnection> onServerPlayerDisconnected;
	public static event OnInBytesPerSecondUpdated onInBytesPerSecondUpdated;
	public static event OnInBytesPerSecondUpdated onOutBytesPerSecondUpdated;
	public static event OnPingUpdated onPingUpdated;
	public static event HawkNetworkManager.MessageRecievedEvent onMessageRecieved;
	public static event OnPacketsTotalUpdated onPacketsTotalPerSecondUpdated;
	public static event OnPacketsTotalUpdatedBatched onPacketsTotalPerSecondBatchedUpdated;

	public delegate void OnInBytesPerSecondUpdated(ulong bytes);
	public delegate void OnOutBytesPerSecondUpdated(ulong bytes);
	public delegate void OnPacketsTotalUpdated(ulong totalPackets, ulong reliablePackets, ulong unreliablePackets);
	public delegate void OnPacketsTotalUpdatedBatched(ulong totalPacketsBatched, ulong reliablePacketsBatched, ulong unreliablePacketsBatched);
	public delegate void OnPingUpdated(uint ping);

	protected ServerType serverType = ServerType.None;
	/// <summary>
	/// Scene to load once the server is created; LoadScene.Invaild means none, and OnDisconnect
	/// restores it.
	/// </summary>
	protected LoadScene onServerConnectLoadScene;
	private string ipAddress;
	private ushort port;
	/// <summary>
	/// Set when Disconnect is called without a live connection, and acted on in OnConnect.
	/// </summary>
	private bool bDisconnectOnceConnected = false;

	/// <summary>
	/// Each statistic keeps two values: last* holds the cumulative total at the previous one-second
	/// sample, and current* holds the difference from it.
	/// </summary>
	private ulong lastOutBytesPerSecond = 0;
	private ulong lastInBytesPerSecond = 0;
	private ulong currentOutBytesPerSecond = 0;
	private ulong currentInBytesPerSecond = 0;
	private float lastStatisticsTime = 0f;
	private ulong lastPacketsTotalSent = 0;
	private ulong lastReliablePacketsTotalSent = 0;
	private ulong lastUnreliablePacketsTotalSent = 0;
	private ulong currentPacketsTotalSentPerSecond = 0;
	private ulong currentReliablePacketsTotalSentPerSecond = 0;
	private ulong currentUnreliablePacketsTotalSentPerSecond = 0;

	private ulong lastPacketsTotalBatched = 0;
	private ulong lastReliablePacketsTotalBatched = 0;
	private ulong lastUnreliablePacketsTotalBatched = 0;
	private ulong currentPacketsTotalBatchedPerSecond = 0;
	private ulong currentReliablePacketsTotalBatchedPerSecond = 0;
	private ulong currentUnreliablePacketsTotalBatchedPerSecond = 0;

	private HawkMasterTransformSync masterRigidbodySync;
	protected HawkNetworkManager networkManager = null;
	/// <summary>
	/// True from HostServer until OnServerCreated or OnDisconnect; the loading screen shown by
	/// HostServer stays up while it is true.
	/// </summary>
	private bool bCreatingServer = false;
	/// <summary>
	/// Filter enabled by the last SetWobblyNetworkFilter call, so the next call can disable it;
	/// starts at the enum's default value.
	/// </summary>
	private WobblyNetworkFilter previousFilter;
	protected WobblyNetworkErrorData errorData;

	/// <summary>
	/// Makes sure the scene-change loading screen is shown and hidden once per change.
	/// </summary>
	private bool bStartedLoading = false;

	/// <summary>
	/// Must be called at least once unless instance is required
	/// </summary>
	public static void TouchInstance()
	{
		// The lock keeps two callers from both creating an object.
		lock (m_Lock)
		{
			if (m_Instance == null)
			{
				// Looks for an existing component of HawkNetworkManagerType first, so a manager
				// already placed in a scene is reused.
				m_Instance = (WobblyNetworkManager)FindObjectOfType(HawkNetworkManagerType);
				if (m_Instance == null)
				{
					GameObject gameObject = new GameObject();
					// AddComponent on an active new object runs Awake at once, so the callbacks
					// are subscribed before this returns.
					m_Instance = (WobblyNetworkManager)gameObject.AddComponent(HawkNetworkManagerType);
					gameObject.name = typeof(WobblyNetworkManager).ToString() + " (Singleton)";
					DontDestroyOnLoad(gameObject);
				}
			}
		}
	}

	public static bool InstanceExists
	{
		get { return m_Instance != null; }
	}

	public static WobblyNetworkManager Instance
	{
		get
		{
			// While quitting, returns the current value, possibly null, instead of creating an
			// object during shutdown.
			if (m_ShuttingDown)
			{
				return m_Instance;
			}
			TouchInstance();
			return m_Instance;
		}
	}

	private void OnApplicationQuit()
	{
		m_ShuttingDown = true;
	}

	protected virtual void Awake()
	{
		masterRigidbodySync = GetComponent<HawkMasterTransformSync>();
		networkManager = HawkNetworkManager.DefaultInstance;
		PlatformInstance.TouchInstance();
		InitializeNetworkManager(networkManager);

		// Error texts arrive asynchronously; until this callback runs, errorData is null and
		// OnKicked shows no prompt.
		UnitySingleton<PersistentContentManager>.Instance.AwaitLoad(() =>
		{
			errorData = UnitySingleton<PersistentContentManager>.Instance.GetErrorData();
		});

		DontDestroyOnLoad(gameObject);
	}

	protected virtual void OnEnable()
	{
	}

	protected virtual void OnDisable()
	{
	}

	protected virtual void OnDestroy()
	{
	}

	protected virtual void Start()
	{
	}

	protected void InitializeNetworkManager(HawkNetworkManager networkManager)
	{
		// If there is no manager, no callbacks are subscribed and no server data is set.
		if (!networkManager)
			return;

		networkManager.SetAuthenticator(new ConnectAuthentication());
		networkManager.onMessageRecieved += OnMessageRecieved;
		networkManager.onServerCreated += OnServerCreated;
		networkManager.onConnect += OnConnect;
		networkManager.onDisconnect += OnDisconnect;
		networkManager.onFailedToConnect += OnFailedToConnect;
		networkManager.onPlayerAccepted += OnServerPlayerConnected;
		networkManager.onPlayerDisconnected += OnServerPlayerDisconnected;
		networkManager.onPing += OnPing;
		networkManager.onJoining += OnJoining;
		networkManager.onErrorOccured += OnErrorOccured;
		networkManager.onKicked += OnKicked;
		networkManager.onActiveSceneChangingStarted += OnActiveSceneChangingStarted;
		networkManager.onActiveSceneChangingFinished += OnActiveSceneChangingFinished;
		networkManager.onDisconnectNotJoinableOverride += OnDisconnectNotJoinableOverride;

		SetupServerData();
	}

	private void OnDisconnectNotJoinableOverride(HawkConnection connection)
	{
		// Drops the connection with the NotJoinable code, which the kicked client shows as the
		// server-full prompt in OnKicked.
		networkManager.DisconnectPlayer(connection, (int)WobblyNetworkKick.NotJoinable);
	}

	private void SetupServerData()
	{
		// Publishes default lobby values; OnServerCreated later overwrites playermaxcount and
		// language.
		networkManager.SetServerData("playercount", "0");
		networkManager.SetServerData("playermaxcount", "0");
		networkManager.SetServerData("language", "0");

		var values = Enum.GetValues(typeof(WobblyNetworkFilter));
		// Each filter is enabled and then disabled, so every WobblyNetworkFilter key has been set
		// once and ends disabled.
		foreach (WobblyNetworkFilter filter in values)
		{
			networkManager.EnableServerFilter(filter.ToString());
			networkManager.DisableServerFilter(filter.ToString());
		}
	}

	private void OnMessageRecieved(HawkConnection sender, int messageid, ArraySegment<byte> data)
	{
		onMessageRecieved?.Invoke(sender, messageid, data);
	}

	public virtual void HostServer(LoadScene? scene = null, int maxPlayers = 1)
	{
		// Already hosting?
		if (networkManager.IsConnected())
			return;

		// Can't host as something else
		if (serverType != ServerType.None)
			return;

		bDisconnectOnceConnected = false;

		Debug.Log(GetServerTag() + "Hosting Server");
		serverType = ServerType.Server;
		bCreatingServer = true;
		// The loading screen stays until its predicate sees bCreatingServer cleared by
		// OnServerCreated or OnDisconnect.
		UnitySingleton<UILoadingCanvas>.Instance.ShowLoadingScreen(this, () => { return !bCreatingServer; }, true);

		// Scene we want to load when connected
		if (scene != null)
			onServerConnectLoadScene = scene.Value;

		// A LiteNetworkManager hosts on the port from SetPort; other managers get only the player
		// limit.
		LiteNetworkManager liteNetworkManager = networkManager as LiteNetworkManager;
		if (liteNetworkManager)
		{
			liteNetworkManager.HostServer(maxPlayers, port);
		}
		else
		{
			networkManager.HostServer(maxPlayers);
		}
	}

	public virtual void JoinServer()
	{
		// Already connected to server or hosting server?
		if (networkManager.IsConnected())
			return;

		// Can't join server as something else
		if (serverType != ServerType.None)
			return;

		// A new join drops any earlier deferred disconnect request.
		bDisconnectOnceConnected = false;

		serverType = ServerType.Client;
		Debug.Log(GetClientTag() + "Attempting to connect to " + ipAddress + ":" + port);

		// Lite connections use the address and port from SetIpAddress and SetPort; other managers
		// get the parameterless JoinServer.
		LiteNetworkManager liteNetworkManager = networkManager as LiteNetworkManager;
		if (liteNetworkManager)
		{
			liteNetworkManager.JoinServer(ipAddress, port);
		}
		else
		{
			networkManager.JoinServer();
		}
	}

	public virtual void OfflineMode(LoadScene? scene = null)
	{
		if (networkManager.IsConnected())
			return;

		if (serverType != ServerType.None)
			return;

		// Unlike HostServer, offline mode shows no loading screen and leaves bCreatingServer
		// unchanged.
		serverType = ServerType.Offline;

		if (scene != null)
			onServerConnectLoadScene = scene.Value;

		Debug.Log(GetServerTag() + "Hosting Server");

		networkManager.Offline();
	}

	public void EnableServerFilter(string filter)
	{
		networkManager.EnableServerFilter(filter);
	}

	public void DisableServerFilter(string filter)
	{
		networkManager.DisableServerFilter(filter);
	}

	public void ClearServerFilters()
	{
		networkManager.ClearServerFilters();
	}

	public void SetWobblyNetworkFilter(WobblyNetworkFilter networkFilter)
	{
		// Disables the old filter before enabling the new one, so calls through this method leave
		// only the latest filter enabled.
		DisableServerFilter(previousFilter.ToString());
		previousFilter = networkFilter;
		EnableServerFilter(previousFilter.ToString());
	}

	public void Disconnect()
	{
		// With no manager or no connection yet, stores the request; OnConnect replays it a frame
		// after connecting.
		if (networkManager == null || !networkManager.IsConnected())
		{
			bDisconnectOnceConnected = true;
			return;
		}

		bDisconnectOnceConnected = false;
		Debug.Log("Disconnect");
		networkManager.Disconnect();
	}

	protected void OnJoining()
	{
		// A host can also receive this callback, and it keeps its Server type.
		if (!IsServer())
		{
			serverType = ServerType.Client;
		}

		UnitySingleton<UIPromptsCanvas>.Instance.ShowJoiningUI();
	}
	protected void OnPing(uint ping)
	{
		onPingUpdated?.Invoke(ping);
    }
	protected void OnKicked(int reason)
    {
		// Reason codes other than Kicked and NotJoinable show nothing.
		switch ((WobblyNetworkKick)reason)
		{
			case WobblyNetworkKick.Kicked:
				if (errorData)
				{
                    UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt(errorData.kickedError.title.GetLocalizedString(), errorData.kickedError.description.GetLocalizedString(), new PromptButtonAction(errorData.ui_ok.GetLocalizedString(), null));
				}
				break;
			case WobblyNetworkKick.NotJoinable:
                if (errorData)
                {
                    UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt(errorData.serverIsFullError.title.GetLocalizedString(), errorData.serverIsFullError.description.GetLocalizedString(), new PromptButtonAction(errorData.ui_ok.GetLocalizedString(), null));
                }
                break;
		}
	}
	protected void OnConnect()
	{
		Debug.Log(GetClientTag() + "Connected");
		UnitySingleton<UIPromptsCanvas>.Instance.HideJoiningUI();

		onClientConnected?.Invoke();
		
		if (networkManager)
		{
			// Only the server keeps Unity's automatic physics step; clients turn it off, and
			// OnDisconnect turns it back on.
			Physics.autoSimulation = networkManager.IsServer();
		}

		if (bDisconnectOnceConnected)
			StartCoroutine(CoDisconnectNextFrame());
	}

	public void KickPlayer(HawkConnection connection)
	{
		if (networkManager)
		{
			networkManager.DisconnectPlayer(connection, (int)WobblyNetworkKick.Kicked);
		}
	}

	protected void OnDisconnect()
	{
		Debug.Log(GetClientTag() + "Disconnected");
		// Resetting to None lets the next HostServer, JoinServer or OfflineMode call through.
		serverType = ServerType.None;
		onServerConnectLoadScene = LoadScene.Invaild;
		bCreatingServer = false;

		// No longer in a lobby
		networkManager.ClearServerFilters();
		
		SaveGameManager.Instance.SaveAll();
		// Hides a scene-change loading screen that may still be up.
		OnActiveSceneChangingFinished();

		// Touches these singletons only if they already exist.
		if (UnitySingleton<UIPromptsCanvas>.InstanceExists)
			UnitySingleton<UIPromptsCanvas>.Instance.HideJoiningUI();

		if (UnitySingleton<GameInstance>.InstanceExists)
		{
			UnitySingleton<GameInstance>.Instance.Load(LoadScene.MainMenu);
		}

		Physics.autoSimulation = true;

		onClientDisconnected?.Invoke();
	}

	protected void OnFailedToConnect(string reason, object platformEnum, int errorCode)
	{
		Debug.Log(GetClientTag() + "Failed to connect to " + ipAddress + ":" + port);
		UnitySingleton<UIPromptsCanvas>.Instance.HideJoiningUI();
		OnFailedToConnect_Prompt(reason, platformEnum, errorCode);
	}
	protected virtual void OnFailedToConnect_Prompt(string reason, object platformEnum, int errorCode)
    {
		// Reads the error data from PersistentContentManager when the prompt is needed; the
		// description is formatted with errorCode.
		WobblyNetworkErrorData networkErrorData = UnitySingleton<PersistentContentManager>.Instance.GetErrorData();
		
		if (networkErrorData)
		{
			UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt(networkErrorData.failedToConnectError.title.GetLocalizedString(), networkErrorData.failedToConnectError.description.GetLocalizedString(errorCode), new PromptButtonAction(networkErrorData.ui_ok.GetLocalizedString(), null));
		}
	}

	protected void OnServerPlayerConnected(HawkConnection player)
	{
		onServerPlayerConnected?.Invoke(player);
	}

	protected void OnServerPlayerDisconnected(HawkConnection player)
	{
		onServerPlayerDisconnected?.Invoke(player);
	}

	protected virtual void OnServerDisconnect()
	{
		Debug.Log(GetServerTag() + "Disconnected");
		serverType = ServerType.None;
		bCreatingServer = false;

		UnitySingleton<GameInstance>.Instance?.Load(LoadScene.MainMenu);

		onServerDisconnected?.Invoke();
	}

	protected virtual void OnServerCreated()
	{
		Debug.Log(GetServerTag() + "Created");
		bCreatingServer = false;

		if (networkManager)
		{
			networkManager.SetServerName(networkManager.GetMyPlayerName());
			// The server version is the hash code of a fixed build string, sent as text.
			networkManager.SetServerVersion("EARLYACCESS-0.9.6.5-7b67a5e88b".GetHashCode().ToString());
			networkManager.SetServerData("playermaxcount", networkManager.GetMaxPlayerCount().ToString());

			var optionsData = SaveGameManager.Instance.GetOptionsData();
			if(optionsData != null && !string.IsNullOrEmpty(optionsData.language)) 
            {
				// Maps the saved language code to its index in AvailableLocales. With locales en,
				// fr, de and language "fr", language is published as "1"; an unknown code leaves
				// 0.
				List<Locale> locales = LocalizationSettings.AvailableLocales.Locales;
				int localePosition = 0;
				for(int i = 0; i < locales.Count; i++) 
				{
					if(locales[i] != null) 
					{
						if(locales[i].Identifier.Code == optionsData.language) 
						{
							localePosition = i;
							break;
						}
					}
				}
				networkManager.SetServerData("language", localePosition.ToString());
			}

			var conf = SaveGameManager.Instance.GetOptionsData();
			// bOnlyFriends makes the lobby friends-only; otherwise it is public.
			if (conf != null) networkManager.SetPublicType(conf.bOnlyFriends ? HawkPublicType.FriendsOnly : HawkPublicType.Public);
		}

		// Loads the scene chosen in HostServer or OfflineMode, except for the editor fake server
		// type.
		if(onServerConnectLoadScene != LoadScene.Invaild && serverType != ServerType.EditorFakeServer) 
		{
			UnitySingleton<GameInstance>.Instance.Load(onServerConnectLoadScene);
		}
	}

	protected virtual void OnServerFailed()
	{
		Debug.Log(GetServerTag() + "Failed");
		Disconnect();
		UnitySingleton<GameInstance>.Instance.Load(LoadScene.MainMenu);
	}


	protected virtual void OnActiveSceneChangingStarted()
	{
		// Shows no screen outside a session or when one is already up.
		if (bStartedLoading || serverType == ServerType.None)
			return;

		bStartedLoading = true;
		// The screen's predicate polls bStartedLoading, which OnActiveSceneChangingFinished
		// clears.
		UnitySingleton<UILoadingCanvas>.Instance.ShowLoadingScreen(this, () => { return !bStartedLoading; }, true);
	}

	protected virtual void OnActiveSceneChangingFinished()
	{
		if (!bStartedLoading) return;

		bStartedLoading = false;
		UnitySingleton<UILoadingCanvas>.Instance.HideLoadingScreen(this);
	}

	protected virtual void OnErrorOccured(HawkSocketError error, System.Object platformEnum, string args, int errorCode)
	{
		// A general error shows a prompt and returns to the main menu; a refused connection
		// disconnects only a client; other values do nothing.
		switch (error)
		{
			case HawkSocketError.Error:
				OnErrorOccured_ErrorPrompt(platformEnum, args, errorCode);
				UnitySingleton<GameInstance>.Instance.Load(LoadScene.MainMenu);
				break;
			case HawkSocketError.Refused:
				if (!IsServer())
					Disconnect();
				break;
		}
	}
	protected virtual void OnErrorOccured_ErrorPrompt(System.Object platformEnum, string args, int errorCode)
    {
		WobblyNetworkErrorData networkErrorData = UnitySingleton<PersistentContentManager>.Instance.GetErrorData();
		
		if (networkErrorData)
		{
            UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt(networkErrorData.generalErrorWithCode.title.GetLocalizedString(), networkErrorData.generalErrorWithCode.description.GetLocalizedString(errorCode), new PromptButtonAction(networkErrorData.ui_ok.GetLocalizedString(), null));
            
        }
    }


    protected virtual void Update()
	{
		// Statistics are only sampled while connected, so rates stop updating after a disconnect.
		if (!networkManager || !networkManager.IsConnected())
			return;

		UpdateNetStatistics();
	}

	private void UpdateNetStatistics()
	{
		if (!networkManager)
			return;

		// Samples once per second of game time. Example: a received total of 7500 now and 5000 at
		// the last sample gives 2500. The first sample reports the whole total so far, because
		// last* starts at 0.
		if (Time.time - lastStatisticsTime >= 1.0f)
		{
			lastStatisticsTime = Time.time;
			currentInBytesPerSecond = networkManager.GetTotalRecievedBytes() - lastInBytesPerSecond;
			currentOutBytesPerSecond = networkManager.GetTotalSendBytes() - lastOutBytesPerSecond;
			lastInBytesPerSecond = networkManager.GetTotalRecievedBytes();
			lastOutBytesPerSecond = networkManager.GetTotalSendBytes();

			onInBytesPerSecondUpdated?.Invoke(currentInBytesPerSecond);
			onOutBytesPerSecondUpdated?.Invoke(currentOutBytesPerSecond);

			currentPacketsTotalSentPerSecond = networkManager.GetTotalPacketsSent() - lastPacketsTotalSent;
			currentReliablePacketsTotalSentPerSecond = networkManager.GetTotalReliablePacketsSent() - lastReliablePacketsTotalSent;
			currentUnreliablePacketsTotalSentPerSecond = networkManager.GetTotalUnreliablePacketsSent() - lastUnreliablePacketsTotalSent;
			lastPacketsTotalSent = networkManager.GetTotalPacketsSent();
			lastReliablePacketsTotalSent = networkManager.GetTotalReliablePacketsSent();
			lastUnreliablePacketsTotalSent = networkManager.GetTotalUnreliablePacketsSent();

			// Batched counters follow the same difference scheme as the sent counters.
			currentPacketsTotalBatchedPerSecond = networkManager.GetTotalPacketsBatched() - lastPacketsTotalBatched;
			currentReliablePacketsTotalBatchedPerSecond = networkManager.GetTotalReliablePacketsBatched() - lastReliablePacketsTotalBatched;
			currentUnreliablePacketsTotalBatchedPerSecond = networkManager.GetTotalUnreliablePacketsBatched() - lastUnreliablePacketsTotalBatched;
			lastPacketsTotalBatched = networkManager.GetTotalPacketsBatched();
			lastReliablePacketsTotalBatched = networkManager.GetTotalReliablePacketsBatched();
			lastUnreliablePacketsTotalBatched = networkManager.GetTotalUnreliablePacketsBatched();

			onPacketsTotalPerSecondUpdated?.Invoke(currentPacketsTotalSentPerSecond, currentReliablePacketsTotalSentPerSecond, currentUnreliablePacketsTotalSentPerSecond);
			onPacketsTotalPerSecondBatchedUpdated?.Invoke(currentPacketsTotalBatchedPerSecond, currentReliablePacketsTotalBatchedPerSecond, currentUnreliablePacketsTotalBatchedPerSecond);
		}
	}

	private IEnumerator CoDisconnectNextFrame()
	{
		// Yielding null resumes on the next frame.
		yield return null;
		Disconnect();
	}

	public virtual string GetServerTag()
	{
		return "SERVER: ";
	}

	public virtual string GetClientTag()
	{
		return "CLIENT: ";
	}

	public ServerType GetServerType()
	{
		return serverType;
	}

	public bool IsConnected()
	{
		return networkManager && networkManager.IsConnected();
	}

	public bool IsServer()
    {
		return networkManager && networkManager.IsServer();
	}

	public ulong GetOutBytesPerSecond()
	{
		return currentOutBytesPerSecond;
	}

	public ulong GetInBytesPerSecond()
	{
		return currentInBytesPerSecond;
	}

	public void SetIpAddress(string ipAddress)
	{
		this.ipAddress = ipAddress;
	}

	public void SetPort(ushort port)
	{
		this.port = port;
	}

	public HawkMasterTransformSync GetHawkMasterTransformSync()
	{
		return masterRigidbodySync;
	}
}
