/*
 * Runs one networked session. A single manager, found or created on first use, tracks connections
 * and accepts players after an optional authenticator challenge. It routes each received message
 * by id, either to a built-in handler or, for ids above 100, to onMessageRecieved. Scene objects
 * are paired between host and clients by scene path hash and a per-scene code, and are registered
 * one per frame once the session has flushed. Spawns, destroys and object messages that arrive
 * before their objects exist wait in pending lists that Update drains. Outgoing messages are
 * batched per connection and delivery method and sent every Update, and subclasses supply the
 * transport through DoSend and the abstract backend methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using System.Diagnostics;
using UnityEngine.SceneManagement;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Debug = UnityEngine.Debug;

namespace HawkNetworking
{
    /// <summary>
    /// IsServer and IsConnected return bOffline in this base class. Unless a subclass overrides
    /// them, only a session started with Offline counts as a running server.
    /// </summary>
    [DisallowMultipleComponent]
    public abstract class HawkNetworkManager : MonoBehaviour
    {
        public delegate void HawkErrorOccured(HawkSocketError error, object platformEnum, string args, int errorCode);
        public delegate void HawkKicked(int reason);
        public delegate void HawkLobbiesRequest(List<HawkLobby> lobbies);

        public Action onConnect;
        public Action onDisconnect;
        public HawkKicked onKicked;
        public Action<HawkConnection, int> onServerKickPlayer;
        public Action<HawkConnection> onPlayerConnected;
        public Action<HawkConnection> onPlayerAccepted;
        public Action<HawkConnection> onPlayerDisconnected;
        public HawkLobbiesRequest onLobbiesUpdated;
        public HawkErrorOccured onErrorOccured;
        public Action onActiveSceneChangingStarted;
        public Action onActiveSceneChangingFinished;
        public Action<Scene, LoadSceneMode> onPreInitalizeScene;
        /// <summary>
        /// When set, this replaces the default kick for a connection that arrives while the server
        /// is not joinable. It is invoked 0.5 seconds after that connection arrives.
        /// </summary>
        public Action<HawkConnection> onDisconnectNotJoinableOverride;

        // Hosting events
        public Action onServerCreated;
        public Action onServerBindFailed;

        // Client Events
        public Action<string, object, int> onFailedToConnect;
        public Action<string> onTimedOut;

        // Server Events
        public Action<HawkConnection, LoadUnloadSceneData> onPlayerLoadedScene;
        public Action<HawkConnection, LoadUnloadSceneData> onPlayerUnloadedScene;

        /// <summary>
        /// Only messages with ids above 100 reach this delegate. Ids from 0 to 100 are handled by
        /// the switch in OnReadMessage.
        /// </summary>
        public delegate void MessageRecievedEvent(HawkConnection sender, int messageid, ArraySegment<byte> data);
        public MessageRecievedEvent onMessageRecieved;

        public Action<uint> onPing;
        public Action onJoining;

        /// <summary>
        /// me is the local player's connection. host is the connection messages to the server go
        /// to. On a client every reported connection is stored here, so the most recent one wins.
        /// </summary>
        protected HawkConnection me;
        protected HawkConnection host;
        protected IHawkAuthenticator authenticator;

        /// <summary>
        /// Flush consults this; the session becomes flushed only when Invoke returns true.
        /// </summary>
        public HawkFuncBool onAllowedToFlush = new HawkFuncBool();

		/// <summary>
		/// Registered prefabs keyed by asset GUID. This table holds Addressables references and the
		/// Raw table holds directly referenced prefabs. Spawning a received prefab checks Raw
		/// first, while GetNetworkPrefab checks this table first.
		/// </summary>
		private Dictionary<Guid, AssetReference> registeredNetworkBehavioursDic = new Dictionary<Guid, AssetReference>();
		private Dictionary<Guid, HawkNetworkBehaviour> registeredNetworkBehavioursDicRaw = new Dictionary<Guid, HawkNetworkBehaviour>();
		/// <summary>
		/// connections holds every peer that has arrived, including the local one. players holds
		/// only those that OnPlayerAccepted has admitted. Broadcasts go to players.
		/// </summary>
		protected List<HawkConnection> players = new List<HawkConnection>();
		protected List<HawkConnection> connections = new List<HawkConnection>();

		/// <summary>
		/// Network Stats
		/// </summary>
		protected ulong sendBytes = 0;
        protected ulong recievesBytes = 0;
        protected uint ping = 0;
        protected float time = 0;
        protected ulong reliablePacketsSentTotal = 0;
        protected ulong unreliablePacketsSentTotal = 0;
        protected ulong reliablePacketsTotalBatched = 0;
        protected ulong unreliablePacketsTotalBatched = 0;
        /// <summary>
        /// Started when a client sends PingPong and stopped when the host's echo arrives. The
        /// elapsed milliseconds become ping.
        /// </summary>
        protected Stopwatch pingStopwatch = new Stopwatch();
        /// <summary>
        /// Gives each scene registration pass a distinct id. A pass can then tell whether its scene
        /// was unloaded, which removes its entry, while it was waiting.
        /// </summary>
        int registerInstanceid = 0;
        /// <summary>
        /// Time of the last sweep that re-sent authentication challenges. These sweeps run at most
        /// once per second.
        /// </summary>
        float authCheckTime = 0;

        /// <summary>
        /// Server Information
        /// </summary>
        protected HawkServerInformationMessage serverInformation;

        /// <summary>
        /// Flush networked objects
        /// </summary>
        protected bool bNetworkFlush = false;

        /// <summary>
        /// When true, this side reports its own scene loads and unloads to the other side, and a
        /// Single load requests Flush.
        /// </summary>
        bool bAutoSceneSwitching = true;

		// Important Data structures
		protected Dictionary<int, List<HawkNetworkBehaviour>> sceneNetworkBehaviours = new Dictionary<int, List<HawkNetworkBehaviour>>();
        /// <summary>
        /// Maps a scene path hash to the codes of that scene's objects that were destroyed. The
        /// host fills it and sends it to players who join later. Clients use it to destroy their
        /// matching local objects.
        /// </summary>
        protected Dictionary<int, List<int>> destroyedSceneObjectsUniqueSceneCode = new Dictionary<int, List<int>>();
        /// <summary>
        /// Holds only the root behaviour of each prefab the host spawned, together with its stored
        /// spawn message. OnSetupPlayer replays these to players who join later.
        /// </summary>
        protected List<HawkNetworkBehaviour> spawnedNetworkBehaviours = new List<HawkNetworkBehaviour>();
        protected List<HawkNetworkObject> networkObjects = new List<HawkNetworkObject>();
        /// <summary>
        /// networkObjects is for iteration and networkObjectsMap is for lookup by id. Unassign
        /// removes an object from the map at once, but from the list only a couple per frame.
        /// </summary>
        protected Dictionary<uint, HawkNetworkObject> networkObjectsMap = new Dictionary<uint, HawkNetworkObject>();

        // Not Registered / Registered Data structures
        protected List<KeyValuePair<int, List<HawkNetworkBehaviour>>> notRegisteredSceneNetworkBehaviours = new List<KeyValuePair<int, List<HawkNetworkBehaviour>>>();
        /// <summary>
        /// Holds one (scene hash, pass id) pair per scene registration in progress. While a hash is
        /// listed here, further behaviours from that scene are not queued again.
        /// </summary>
        protected List<KeyValuePair<int, int>> registeringSceneBehavioursInstances = new List<KeyValuePair<int, int>>();
        /// <summary>
        /// Client side: scene behaviours registered locally that are still waiting for the host's
        /// network id, matched by scene hash and code.
        /// </summary>
        protected List<HawkNetworkBehaviour> pendNetworkBehaviours = new List<HawkNetworkBehaviour>();
        /// <summary>
        /// Client side: placeholder objects carrying network ids the host sent for scene objects
        /// this client has not registered yet.
        /// </summary>
        protected List<HawkNetworkObject> pendNetworkObjects = new List<HawkNetworkObject>();
        /// <summary>
        /// Reliable object messages from the host whose network id does not exist here yet.
        /// NetworkObjectInitialized replays them when that id appears.
        /// </summary>
        protected List<HawkNetworkObjectLocalMessage> pendReliableNetworkObjectMessages = new List<HawkNetworkObjectLocalMessage>();
        /// <summary>
        /// Spawn messages waiting until the session has flushed, the sender's scene hash matches
        /// the current scene and any awaited object exists.
        /// </summary>
        protected List<HawkSpawnNetworkPrefab> pendPrefabs = new List<HawkSpawnNetworkPrefab>();
        /// <summary>
        /// Ids the host destroyed before this client had the object. Assign destroys such an object
        /// as soon as it appears.
        /// </summary>
        protected List<uint> pendDestroyedSpawnedPrefabs = new List<uint>();

        /// <summary>
        /// Queued Packets
        /// </summary>
        const int QUEUEDPACKET_MTU_UNRELIABLE = 1200;
        /// <summary>
        /// These are the capacities given to each connection's batch buffers. The receive cache
        /// also uses the reliable size for every inner message slot, and rejects any payload longer
        /// than its slot.
        /// </summary>
        const int QUEUEDPACKET_MTU_RELIABLE = 3600;
        /// <summary>
        /// Indexed by (byte)HawkDeliveryMethod. Each entry maps a connection to its batch for that
        /// delivery method.
        /// </summary>
        Dictionary<HawkConnection, QueuePacketsData>[] queuedPackets;
        HawkQueuedMessagesMessage queuedMessagesCache_Send = new HawkQueuedMessagesMessage(0);
        HawkQueuedMessagesMessage queuedMessagesCache_Recieve = new HawkQueuedMessagesMessage(QUEUEDPACKET_MTU_RELIABLE);

		/// <summary>
		/// Scenes this side has loaded, in load order. OnSetupPlayer sends index 0 as the active
		/// scene and the rest as additive scenes.
		/// </summary>
		protected List<LoadUnloadSceneData> loadedScenes = new List<LoadUnloadSceneData>();
        protected List<HawkNetworkObject> pendRemoveNetworkObjects = new List<HawkNetworkObject>();

        protected bool bJoinable = true;
        /// <summary>
        /// Collects every handle that has asked for the session to be not joinable. The session
        /// becomes joinable again only when the last of these handles is removed.
        /// </summary>
        HashSet<object> joinableLockHandles = new HashSet<object>();
        /// <summary>
        /// Connections that arrived while the server was not joinable. The authentication sweep
        /// skips them.
        /// </summary>
        HashSet<HawkConnection> notJoinableConnections = new HashSet<HawkConnection>();

        protected HawkPublicType publicType;

        protected HawkTimeManager timeManager = new HawkTimeManager();

        /// <summary>
        /// Boost parallelism of RegisterNetworkBehaviours sorting
        /// </summary>
        Thread sortNetworkBehavioursThread;
        /// <summary>
        /// threadSortDatas is shared with the background thread. Both sides touch it only while
        /// holding this lock, and the thread waits on the same object.
        /// </summary>
        object threadSortNetworkBehavioursLock = new object();
        List<ThreadSortNetworkBehavioursData> threadSortDatas = new List<ThreadSortNetworkBehavioursData>();

        /// <summary>
        /// Stop network flush handles
        /// </summary>
        List<object> disableFlushHandles = new List<object>();

        /// <summary>
        /// Held in disableFlushHandles from the start of a Single active-scene load until that
        /// scene finishes loading, so HasFlushed is false throughout.
        /// </summary>
        object sceneLoadFlush = new object();

        /// <summary>
        /// Instantiate Cache
        /// </summary>
        Queue<List<HawkNetworkBehaviour>> instantiateCacheBuffer = new Queue<List<HawkNetworkBehaviour>>();


        /// <summary>
        /// Client side: the host's scene loads and unloads waiting to be applied, kept sorted by
        /// host timestep.
        /// </summary>
        List<HawkPendScene> clientPendScenes = new List<HawkPendScene>();

        bool bIsServerLoadingScenes = false;

        /// <summary>
        /// Scene Register
        /// </summary>
        Dictionary<int, float> timeSinceRegistered = new Dictionary<int, float>();
        /// <summary>
        /// Hash of the scene last loaded in Single mode. Spawns are tagged with it, and clients
        /// apply only the spawns whose tag matches their own value.
        /// </summary>
        int currentSceneHash = 0;
        /// <summary>
        /// Behaviours unassigned during the frame. Their Release runs in the next Update rather
        /// than during the call that unassigned them.
        /// </summary>
        List<HawkNetworkBehaviour> releaseNetworkBehaviours = new List<HawkNetworkBehaviour>(); 

        /// <summary>
        /// DestroyBatchMessage Cache
        /// </summary>
        HawkDestroyNetworkObjectBatchMessage destroyBatchCache = new HawkDestroyNetworkObjectBatchMessage();

        /// <summary>
        /// Get Scene objects Caches
        /// </summary>
        List<GameObject> rootGameObjectsCache = new List<GameObject>();
        List<HawkNetworkBehaviour> sceneLoadBehavioursCache = new List<HawkNetworkBehaviour>();
        List<HawkNetworkBehaviour> sceneLoadBehavioursAllCache = new List<HawkNetworkBehaviour>();

        /// <summary>
        /// True on the server from the first active-scene loading handle until the last one is
        /// removed. While it is set, newly accepted players are told that a scene change is under
        /// way.
        /// </summary>
        bool bIsServerActiveSceneLoading = false;
        Coroutine serverActiveSceneFinishedCoroutine;
        List<object> serverLoadingHandles = new List<object>();

        HawkNetReader queuedReader = new HawkNetReader();

        HawkBaseMessage messageCache;
        /// <summary>
        /// Protects queuedReader and the receive cache. A QueuedMessages message nested inside
        /// another one would overwrite both while the outer loop is still reading them.
        /// </summary>
        bool bReadingQueuedMessage = false;
        HawkTimestepMessage timestepCache = new HawkTimestepMessage();
        HawkNetworkObjectLocalMessage localMessageCache = new HawkNetworkObjectLocalMessage();
        HawkSceneBatchMessage sceneBatchMessageCache = new HawkSceneBatchMessage();
        HawkSceneObjectsMessage sceneObjectsMessageCache = new HawkSceneObjectsMessage();
        HawkBaseMessage baseMessageCache = new HawkBaseMessage();
        /// <summary>
        /// Scratch list for building recipient lists. It is filled and cleared within a single
        /// send, so two such sends must not overlap.
        /// </summary>
        List<HawkConnection> nonAllocConnections = new List<HawkConnection>(10);

        /// <summary>
        /// Unlike DefaultInstance, this never creates a manager.
        /// </summary>
        public static bool InstanceExists { get { return m_Instance != null; } }

        /// <summary>
        /// Reads DefaultInstance only for its side effect of finding or creating the manager.
        /// </summary>
        public static void TouchInstance()
        {
            var instance = DefaultInstance;
        }

        private static HawkNetworkManager m_Instance;
        /// <summary>
        /// Finds an existing manager, or adds a HawkNetworkManagerType component on a new
        /// GameObject that survives scene loads. After shutdown has begun it returns whatever
        /// instance is left, which may be null, and never creates a new one.
        /// </summary>
        public static HawkNetworkManager DefaultInstance
        {
            get
            {
                if (m_ShuttingDown)
                {
                    return m_Instance;
                }
                lock (m_Lock)
                {
                    if (m_Instance == null)
                    {
                        m_Instance = (HawkNetworkManager)FindObjectOfType(HawkNetworkManagerType);
                        if (m_Instance == null)
                        {
                            var singleton = new GameObject();
                            m_Instance = (HawkNetworkManager)singleton.AddComponent(HawkNetworkManagerType);
                            singleton.name = typeof(HawkNetworkManager).ToString() + " (Singleton)";
                            DontDestroyOnLoad(singleton);
                        }
                    }
                    return m_Instance;
                }
            }
        }

        private static bool m_ShuttingDown = false;
        private static object m_Lock = new object();
        /// <summary>
        /// Must name a concrete subclass, because AddComponent is called with this type. Changing
        /// it after the first DefaultInstance call has no effect while that instance exists.
        /// </summary>
        public static Type HawkNetworkManagerType = typeof(SteamP2PNetworkManager);


        void OnApplicationQuit()
        {
            m_ShuttingDown = true;
        }

        /// <summary>
        /// A second manager destroys its own GameObject and returns before creating buffers, the
        /// worker thread or the coroutines.
        /// </summary>
        protected virtual void Awake()
        {
            if (m_Instance)
            {
                if (m_Instance != this)
                {
                    Debug.LogWarning("Destroyed Duplicate " + GetType());
                    Destroy(gameObject);
                    return;
                }
            }

            // One dictionary per value of HawkDeliveryMethod. Every (byte) cast used to index this
            // array assumes the enum values run from 0 with no gaps.
            queuedPackets = new Dictionary<HawkConnection, QueuePacketsData>[Enum.GetValues(typeof(HawkDeliveryMethod)).Length];
            for (int i = 0; i < queuedPackets.Length; i++)
            {
                queuedPackets[i] = new Dictionary<HawkConnection, QueuePacketsData>();
            }

            MainThreadManager.TouchInstance();

            // The worker thread that runs ThreadSortNetworkBehavioursData jobs. As a background
            // thread it does not keep the process running.
            sortNetworkBehavioursThread = new Thread(RunSortNetworkBehavioursBatch) { IsBackground = true };
            sortNetworkBehavioursThread.Start();

            // Both coroutines loop for the manager's whole life. One hands queued scene behaviours
            // to the worker thread, and the other trims removed network objects.
            StartCoroutine(RegisterNetworkBehavioursBatch());
            StartCoroutine(UpdatePerformanceRemoveNetworkObjects());
        }

        protected virtual void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;

            HawkSceneManager.onSceneLoaded += OnHawkLoadScene;
            HawkSceneManager.onSceneUnloaded += OnHawkUnloadScene;
            HawkSceneManager.onPreLoadActiveScene += OnPreLoadActiveScene;
            // Lets the manager veto a scene unload while that scene is still registering or has
            // only just finished; see IsAllowedToUnloadScene.
            HawkSceneManager.isAllowedToUnloadScene.AddCallback(IsAllowedToUnloadScene);
        }

        protected virtual void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneUnloaded -= OnSceneUnloaded;

            HawkSceneManager.onSceneLoaded -= OnHawkLoadScene;
            HawkSceneManager.onSceneUnloaded -= OnHawkUnloadScene;
            HawkSceneManager.onPreLoadActiveScene -= OnPreLoadActiveScene;
            HawkSceneManager.isAllowedToUnloadScene.RemoveCallback(IsAllowedToUnloadScene);
        }

        /// <summary>
        /// Does nothing once the session is flushed. Otherwise it sets the flag when
        /// onAllowedToFlush.Invoke returns true. Disconnects, scene batches, Single scene loads and
        /// scene-change notices all clear the flag, so Flush has to be called again after each of
        /// them.
        /// </summary>
        public void Flush()
        {
            if (bNetworkFlush)
            {
                return;
            }

            if (onAllowedToFlush.Invoke())
            {
                bNetworkFlush = true;
            }
        }

        public virtual void InviteOverlay()
        {

        }

        /// <summary>
        /// Measures round-trip time on a client. It sends an unreliable PingPong and starts the
        /// stopwatch, and OnHandleMessage_PingPong stops it when the host's echo arrives. A new
        /// ping is not sent while one has been outstanding for 1000 ms or less. An older
        /// outstanding ping is dropped and a new one is started.
        /// </summary>
        public void Ping()
        {
            if (IsConnected() == false || pingStopwatch == null || (pingStopwatch.IsRunning && pingStopwatch.ElapsedMilliseconds <= 1000))
            {
                return;
            }

            // The host has no round trip to itself. It reports 0 once and then stays quiet.
            if (IsServer())
            {
                if (ping != 0)
                {
                    ping = 0;
                    onPing?.Invoke(ping);
                }

                return;
            }

            if (pingStopwatch.IsRunning)
            {
                pingStopwatch.Stop();
                pingStopwatch.Reset();
            }
            pingStopwatch.Start();
            HawkSendMessageServer(HawkDeliveryMethod.Unreliable, (byte)HawkMessageType.PingPong, default);
        }

        protected bool bOffline = false;
        /// <summary>
        /// Starts a local session with no transport. Setting bOffline makes the base IsServer and
        /// IsConnected return true, and a fake host connection marked Me goes through the normal
        /// connect path. Send returns early while offline, so messages reach only the local player,
        /// through HawkSendMessage's loopback.
        /// </summary>
        public void Offline()
        {
            if (IsConnected() == true)
            {
                return;
            }

            bOffline = true;

            OnServerCreated();

            // Create Fake connection to ourself
            HawkConnection connectionToSelf = CreateFakeConnection();
            connectionToSelf.IsHost = true; // Us (Localhost), Since there are no connections we are the host
            connectionToSelf.Me = true;
            // Trace of this call: OnPlayerConnected sends the server information to the local
            // connection over loopback. ServerSendAuthenticationCheck then succeeds at once
            // because the connection is the host. The PlayerInfo message loops back, which leads
            // to OnPlayerAccepted.
            OnPlayerConnected(connectionToSelf);
        }

        /// <summary>
        /// Does nothing on a client. On the server it queues a kick message and removes the
        /// connection 0.2 seconds later. onServerKickPlayer fires only for a reason of 0 or more.
        /// </summary>
        public void DisconnectPlayer(HawkConnection connection, int reason = -1)
        {
            if (IsServer())
            {
                var kickMessage = new HawkPlayerKickMessage();
                kickMessage.reason = reason;

                HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.PlayerKick, kickMessage.SerializeNonAlloc(), connection);
                // If the connection were removed immediately, OnPlayerDisconnected would discard
                // its batch buffers with the queued kick still inside. The delay lets Update send
                // that batch first.
                StartCoroutine(NetworkCoroutine.Wait(0.2f, delegate
                {
                    if(connection != null && reason >= 0)
                    {
                        onServerKickPlayer?.Invoke(connection, reason);
                    }

                    OnPlayerDisconnected(connection);
                }));
                return;
            }
        }

        /// <summary>
        /// Kicks every connection except the host's own. Using foreach over connections works here
        /// because DisconnectPlayer removes connections only later, from a coroutine.
        /// </summary>
        public void DisconnectAll()
        {
            if (IsServer())
            {
                foreach(var player in connections)
                {
                    if(player.IsHost)
                    {
                        continue;
                    }

                    DisconnectPlayer(player);
                }
            }
        }

        /// <summary>
        /// Holds the manager itself as a loading handle for the server until three things are true:
        /// every async scene load has finished, the session is flushed, and no scene registration
        /// is queued or running.
        /// </summary>
        IEnumerator ServerLoading()
        {
            ServerStartActiveSceneLoading(this);
            yield return null;

            bool bAllLoaded;
            do
            {
                yield return null;

                bAllLoaded = true;

                if (!HawkSceneManager.HasFinishedAllSceneAsyncLoading())
                {
                    bAllLoaded = false;
                }

                if (!HasFlushed() || !HasFinishedRegisteringNetworkObjects())
                {
                    bAllLoaded = false;
                }
            }
            while (!bAllLoaded);

            ServerEndActiveSceneLoading(this);
        }

        /// <summary>
        /// On the server it starts ServerLoading. On either side, a Single load holds
        /// sceneLoadFlush until OnHawkLoadScene releases it.
        /// </summary>
        void OnPreLoadActiveScene(LoadUnloadSceneData sceneData)
        {
            if(IsServer())
            {
                StartCoroutine(ServerLoading());
            }

            if(sceneData.loadMode == LoadSceneMode.Single)
            {
                AddDisableFlush(sceneLoadFlush);
            }
        }

        /// <summary>
        /// Applies the stored public type and joinable state through the virtual setters, so that
        /// subclasses can push them to the backend. It then requests Flush so that scene
        /// registration can start.
        /// </summary>
        protected virtual void OnServerCreated()
        {
            Debug.Log("Server Created");

            serverInformation.maxPlayers = GetMaxPlayerCount();
            SetPublicType(publicType);
            SetJoinableForced(bJoinable);

            Flush();

            onServerCreated?.Invoke();
        }

        protected virtual void OnServerBindFailed()
        {
            Debug.Log("Server Bind Failed");
            Disconnect();
            onServerBindFailed?.Invoke();
        }

        protected virtual void OnJoining()
        {
            onJoining?.Invoke();
        }

        /// <summary>
        /// Records the connection and creates its batch buffers. A server then either puts off a
        /// connection that arrives while not joinable, or sends server information and starts
        /// authentication. A client accepts the connection at once without sending anything, and
        /// waits for the host's Accepted message.
        /// </summary>
        protected virtual void OnPlayerConnected(HawkConnection connection)
        {
            Debug.Log("Player Connected: " + connection.Id);

            connection.LastMessageTime = Time.time;

            if(connection.Me)
            {
                me = connection;
            }

            if (connection.IsHost || IsServer() == false)
            {
                host = connection;
            }

            connections.Add(connection);
            // Send batches only for connections that have entries in these dictionaries. The
            // entries are removed again in OnPlayerDisconnected.
            queuedPackets[(byte)HawkDeliveryMethod.Unreliable].Add(connection, new QueuePacketsData(QUEUEDPACKET_MTU_UNRELIABLE));
            queuedPackets[(byte)HawkDeliveryMethod.Reliable].Add(connection, new QueuePacketsData(QUEUEDPACKET_MTU_RELIABLE));

            // Keeps the connection listed but raises no event. After 0.5 seconds it is kicked, or
            // handed to onDisconnectNotJoinableOverride if that is set.
            if (IsServer() && !IsJoinable() && !connection.Me)
            {
                notJoinableConnections.Add(connection);
                StartCoroutine(Coroutine());
                IEnumerator Coroutine()
                {
                    yield return new WaitForSeconds(0.5f);
                    if (onDisconnectNotJoinableOverride == null)
                    {
                        DisconnectPlayer(connection);
                    }
                    else
                    {
                        onDisconnectNotJoinableOverride(connection);
                    }
                }

                return;
            }

            onPlayerConnected?.Invoke(connection);

            if (IsServer())
            {
                // The server information goes to every connection, including ones not yet accepted
                // and the local one.
                HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.ServerInformation, serverInformation.SerializeNonAlloc(), connections);
                ServerSendAuthenticationCheck(connection);
            }
            else
            {
                OnPlayerAccepted(connection);
            }
        }

        /// <summary>
        /// With no authenticator, or for the host's own connection, the connection counts as
        /// authenticated at once. Otherwise the authenticator's challenge bytes are sent, and
        /// OnHandleMessage_Authenticator handles the reply. UpdateServerClientAuthenticationIssue
        /// repeats this every second until the connection is authenticated.
        /// </summary>
        void ServerSendAuthenticationCheck(HawkConnection connection)
        {
            if (authenticator != null && !connection.IsHost)
            {
                Debug.Log("Sending Authentication to Client: " + connection.Id);
                authenticator.ServerIssueChallenge(this, connection, delegate (HawkConnection player, ArraySegment<byte> data)
                {
                    HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.Authenticator, data, player);
                });
            }
            else
            {
                OnAuthenticationSucceeded(connection);
            }
        }

        /// <summary>
        /// May run for a connection that was never accepted. onPlayerDisconnected fires only on the
        /// server and only for a connection that was in players.
        /// </summary>
        protected virtual void OnPlayerDisconnected(HawkConnection connection)
        {
            var existed = players.Remove(connection);

            if(IsServer() && existed)
            {
                Debug.Log("Player Disconnected: " + connection.Id);

                onPlayerDisconnected?.Invoke(connection);
            }

            connections.Remove(connection);
            notJoinableConnections.Remove(connection);
            queuedPackets[(byte)HawkDeliveryMethod.Unreliable].Remove(connection);
            queuedPackets[(byte)HawkDeliveryMethod.Reliable].Remove(connection);

            // Losing the host connection ends the whole session.
            if (connection.IsHost)
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Repeated calls for the same connection are ignored. On the server it sends Accepted,
        /// replays the world state through OnSetupPlayer, raises onPlayerAccepted and then lets
        /// every network object react. A client only records the connection.
        /// </summary>
        protected virtual void OnPlayerAccepted(HawkConnection connection)
        {
            if (players.Contains(connection))
            {
                return;
            }

            players.Add(connection);

            if (IsServer())
            {
                Debug.Log("Player Accepted: " + connection.Id);

                // Send Accepted Message
                HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.Accepted, default, connection);

                OnSetupPlayer(connection);

                onPlayerAccepted?.Invoke(connection);

                for(int i = 0; i < networkObjects.Count; i++)
                {
                    networkObjects[i].OnPlayerAccepted(connection);
                }
            }
        }

        void OnPlayerNotAccepted(HawkConnection connection)
        {
            Debug.Log("Player NotAccepted: " + connection.Id);
            DisconnectPlayer(connection);
        }

        /// <summary>
        /// Runs on a client when the host's Accepted message arrives. The local timer restarts from
        /// 0 until Timestep messages from the host set the start time.
        /// </summary>
        void OnConnect()
        {
            if (timeManager != null)
            {
                timeManager.timer.Restart();
                timeManager.SetStartTime(0);
            }

            Debug.Log("Connected to Server");
            onConnect?.Invoke();
        }

        /// <summary>
        /// Resets per-session state so that the next session starts empty. It also closes any
        /// scene-change notice that is still open, so onActiveSceneChangingFinished fires if one
        /// was running.
        /// </summary>
        protected virtual void OnDisconnect()
        {
            Debug.Log("Disconnected from Server");

            OnServerFinishedLoadingScenes();

            clientPendScenes.Clear();
            sendBytes = 0;
            recievesBytes = 0;
            bNetworkFlush = false;
            bOffline = false;

            if (queuedPackets != null)
            {
                for (int i = 0; i < queuedPackets.Length; i++)
                {
                    if (queuedPackets[i] != null)
                    {
                        queuedPackets[i].Clear();
                    }
                }
            }

            connections.Clear();
            notJoinableConnections.Clear();
            players.Clear();
            pendReliableNetworkObjectMessages.Clear();
            pendPrefabs.Clear();
            pendDestroyedSpawnedPrefabs.Clear();

            onDisconnect?.Invoke();
        }

        /// <summary>
        /// A negative reason means a kick with no reason to report, so no event is raised.
        /// </summary>
        protected virtual void OnKicked(int reason)
        {
            if(reason >= 0)
            {
                onKicked?.Invoke(reason);
            }
        }

        protected void ErrorOccured(HawkSocketError error, object platformEnum, string args, int errorCode)
        {
            OnErrorOccured(error, platformEnum, args, errorCode);
        }

        /// <summary>
        /// Handles the error according to its kind and then forwards every error to onErrorOccured.
        /// On a client, an Error both asks the backend to disconnect and runs OnDisconnect
        /// directly.
        /// </summary>
        private void OnErrorOccured(HawkSocketError error, object platformEnum, string args, int errorCode)
        {
            switch (error)
            {
                case HawkSocketError.TimedOut:
                    if (IsServer() == false)
                    {
                        if (IsConnected())
                        {
                            OnFailedToConnect(args, platformEnum, errorCode);
                        }
                        else
                        {
                            OnTimedOut(args);
                        }
                    }
                    break;
                case HawkSocketError.Warning:
                    Debug.LogWarning(args);
                    break;
                case HawkSocketError.Error:
                    
                    if (IsServer() == false)
                    {
                        Disconnect();
                        OnDisconnect();
                    }
                    break;
            }


            onErrorOccured?.Invoke(error, platformEnum, args, errorCode);
        }

        protected virtual void OnLobbiesUpdated(List<HawkLobby> lobbies)
        {
            if(lobbies == null)
            {
                return;
            }

            Debug.Log("Lobbies found: " + lobbies.Count);

            onLobbiesUpdated?.Invoke(lobbies);
        }

        protected void OnFailedToConnect(string message, object platformEnum, int errorCode)
        {
            onFailedToConnect?.Invoke(message, platformEnum, errorCode);
        }

        protected void OnTimedOut(string message)
        {
            onTimedOut?.Invoke(message);
        }

        protected virtual void OnAuthenticationFailed(HawkConnection connection)
        {
            OnPlayerNotAccepted(connection);
        }

        /// <summary>
        /// Sends an empty PlayerInfo, which prompts the client to reply with its name. For the
        /// host's own connection the message loops back and the host is accepted at once.
        /// </summary>
        protected virtual void OnAuthenticationSucceeded(HawkConnection connection)
        {
            connection.Authenticated = true;
            HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.PlayerInfo, default, connection);
        }

        /// <summary>
        /// Server only. Sends the ids of all listed objects to the other accepted players in a
        /// single reliable message. With bDestroyLocally, each GameObject is released through
        /// Addressables when it was created that way, and destroyed otherwise.
        /// </summary>
        public void DestroyNetworkObjectBatch(List<HawkNetworkObject> networkObjects, bool bDestroyLocally = false)
        {
            if (IsServer() == false || networkObjects == null || networkObjects.Count == 0)
            {
                return;
            }

            // The message object is reused between calls, so its id list is cleared before
            // refilling.
            destroyBatchCache.pendNetworkObjectIDs.Clear();

            for (int i = 0; i < networkObjects.Count; i++)
            {
                destroyBatchCache.pendNetworkObjectIDs.Add(networkObjects[i].GetNetworkID());
            }

            var messageBytes = destroyBatchCache.SerializeNonAlloc();
            HawkSendMessageOthers(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.DestroyNetworkObjectBatch, messageBytes);

            if(bDestroyLocally)
            {
                for (int i = 0; i < networkObjects.Count; i++)
                {
                    if(Addressables.ReleaseInstance(networkObjects[i].GetNetworkBehaviour().gameObject) == false)
                    {
                        Destroy(networkObjects[i].GetNetworkBehaviour().gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// Refuses to unload a scene whose registration has not finished, or finished less than 0.3
        /// seconds ago. For example, if registration finished at 10.0, a request at 10.2 is refused
        /// and one at 10.4 is allowed. Before the session flushes, or for a scene without a path,
        /// unloading is always allowed.
        /// </summary>
        bool IsAllowedToUnloadScene(Scene scene)
        {
            if(HasFlushed() == false || string.IsNullOrEmpty(scene.path))
            {
                return true;
            }

            var sceneHashCode = scene.path.GetStableHashCode();

            if(timeSinceRegistered.TryGetValue(sceneHashCode, out var time))
            {
                if (Time.time - time <= 0.3f)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        void OnPlayerLoadedScene(HawkConnection connection, LoadUnloadSceneData sceneData)
        {
            onPlayerLoadedScene?.Invoke(connection, sceneData);
        }

        void OnPlayerUnloadedScene(HawkConnection connection, LoadUnloadSceneData sceneData)
        {
            onPlayerUnloadedScene?.Invoke(connection, sceneData);
        }

        /// <summary>
        /// Records the scene and ends the Single-load flush hold. With auto switching and a live
        /// session it reports the load, stamped with the current timestep: the host sends it to
        /// players, and a client sends it to the host, where it only raises onPlayerLoadedScene.
        /// </summary>
        void OnHawkLoadScene(LoadUnloadSceneData sceneData)
        {
            loadedScenes.Add(sceneData);

            if(sceneData.loadMode == LoadSceneMode.Single)
            {
                RemoveDisableFlush(sceneLoadFlush);
            }

        	if(bAutoSceneSwitching && IsConnected())
        	{
        		sceneData.timestep = GetTimestep();
        		var message = sceneData.SerializeNonAlloc();

                if (IsServer())
                {
                    HawkSendMessageOthers(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.SceneLoaded, message);
                }
                else
                {
                    HawkSendMessageServer(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.SceneLoaded, message);
                }
            }
        }

        /// <summary>
        /// Removes the scene's entry from loadedScenes, reports the unload when auto switching is
        /// on, and forgets the behaviours registered under the hash of scenePath.
        /// </summary>
        void OnHawkUnloadScene(LoadUnloadSceneData sceneData, string scenePath)
        {
            var pathRaw = sceneData.GetPathRaw();

            if (loadedScenes.Count > 0)
            {
                // Searching from the end removes only the newest entry with this path, even if the
                // same scene was loaded more than once.
                for (int i = loadedScenes.Count - 1; i >= 0; i--)
                {
                    if (loadedScenes[i].GetPathRaw() == pathRaw)
                    {
                        loadedScenes.RemoveAt(i);
                        break;
                    }
                }
            }

            if (bAutoSceneSwitching)
            {
                sceneData.timestep = GetTimestep();
                var message = sceneData.SerializeNonAlloc();

                if (IsServer())
                {
                    HawkSendMessageOthers(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.SceneUnloaded, message);
                }
                else
                {
                    HawkSendMessageServer(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.SceneUnloaded, message);
                }
            }

            var hashCode = scenePath.GetStableHashCode();

            if(sceneNetworkBehaviours.TryGetValue(hashCode, out var networkBehaviours))
            {
                networkBehaviours.Clear();
                sceneNetworkBehaviours.Remove(hashCode);
            }

        }

        /// <summary>
        /// Gathers a freshly loaded scene's network behaviours for registration. If a root object
        /// carries HawkProcessSceneNetworkBehaviours, that component supplies the list and gates
        /// the timing, and registration starts at once without going through the worker thread.
        /// Otherwise every HawkNetworkBehaviour under every root, active or not, is queued under
        /// the scene hash.
        /// </summary>
        public void InitalizeScene(Scene scene, LoadSceneMode loadMode)
        {
            onPreInitalizeScene?.Invoke(scene, loadMode);

            rootGameObjectsCache.Clear();
            scene.GetRootGameObjects(rootGameObjectsCache);
            bool bFoundProcess = false;
            for (int i = rootGameObjectsCache.Count - 1; i >= 0; i--)
            {
                if (rootGameObjectsCache[i].TryGetComponent<HawkProcessSceneNetworkBehaviours>(out var process))
                {
                    bFoundProcess = true;
                    var instanceid = registerInstanceid++;
                    // The scene's entry is recorded before the coroutine starts. From then on
                    // IsAlreadyingRegisteringSceneBehaviours blocks RegisterNetworkBehaviour from
                    // queuing that scene's behaviours a second time.
                    registeringSceneBehavioursInstances.Add(new KeyValuePair<int, int>(scene.path.GetStableHashCode(), instanceid));
                    StartCoroutine(RegisterSceneNetworkBehavioursBatch(process.GetBehaviours(), scene.path.GetStableHashCode(), instanceid, process));
                    break;
                }
            }

            if(bFoundProcess == false)
            {
                sceneLoadBehavioursAllCache.Clear();
                for (int i = 0; i < rootGameObjectsCache.Count; i++)
                {
                    var gameobj = rootGameObjectsCache[i];

                    sceneLoadBehavioursCache.Clear();
                    // (bool includeInactive, List<T> results)
                    gameobj.GetComponentsInChildren<HawkNetworkBehaviour>(true, sceneLoadBehavioursCache);
                    sceneLoadBehavioursAllCache.AddRange(sceneLoadBehavioursCache);
                }

                RegisterNetworkBehaviours(scene, sceneLoadBehavioursAllCache);
            }
        }

        /// <summary>
        /// A Single load first clears everything scoped to the previous scene: the object tables,
        /// loadedScenes entries for other scenes, queued scene registrations and, on the server,
        /// the destroyed-object record. It then requests Flush when auto switching is on and
        /// registers the new scene.
        /// </summary>
        void OnSceneLoaded(Scene scene, LoadSceneMode loadMode)
        {
            if(loadMode == LoadSceneMode.Single)
            {
                currentSceneHash = scene.path.GetStableHashCode();

                networkObjectsMap.Clear();
                networkObjects.Clear();

                loadedScenes.RemoveAll(x => x.GetLoadedScene() != scene);

                notRegisteredSceneNetworkBehaviours.Clear();

                if (IsServer())
                {
                    destroyedSceneObjectsUniqueSceneCode.Clear();
                }

                if (bAutoSceneSwitching && IsConnected())
                {
                    Flush();
                }
            }

            InitalizeScene(scene, loadMode);
        }

        /// <summary>
        /// Removes every trace of the unloaded scene's registration. A pass still waiting for that
        /// scene finds its id gone and stops. A connected client keeps that scene's
        /// destroyed-object codes.
        /// </summary>
        void OnSceneUnloaded(Scene scene)
        {
            var sceneHashCode = scene.path.GetStableHashCode();
            timeSinceRegistered.Remove(sceneHashCode);
            registeringSceneBehavioursInstances.RemoveAll(x => x.Key == sceneHashCode);
            int findIndex = notRegisteredSceneNetworkBehaviours.FindIndex(x => x.Key == sceneHashCode);

            if (findIndex >= 0)
            {
                notRegisteredSceneNetworkBehaviours.RemoveAt(findIndex);
            }

            pendNetworkBehaviours.RemoveAll(x => x.GetOriginalSceneHashCode() == sceneHashCode);

            if (IsServer() || IsConnected() == false)
            {
                destroyedSceneObjectsUniqueSceneCode.Remove(sceneHashCode);
            }

            // Remove Scene Behaviours
            sceneNetworkBehaviours.Remove(sceneHashCode);
        }

        /// <summary>
        /// Adds a loading handle, recording it even on a client. On the server, only the first
        /// handle raises the start event and tells the players. It also cancels a finish step that
        /// is still pending from a previous round.
        /// </summary>
        public void ServerStartActiveSceneLoading(object handle)
        {
            serverLoadingHandles.Add(handle);

            if(IsServer() == false)
            {
                return;
            }

            if (serverLoadingHandles.Count == 1)
            {
                bIsServerActiveSceneLoading = true;

                if (serverActiveSceneFinishedCoroutine != null)
                {
                    StopCoroutine(serverActiveSceneFinishedCoroutine);
                    serverActiveSceneFinishedCoroutine = null;
                }

                OnServerStartedLoadingScenes();
                HawkSendMessageOthers(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.ActiveSceneChanging_Started, default);
            }
        }

        /// <summary>
        /// Acts only when the handle was present and was the last one. A connected client stops
        /// here. Otherwise a coroutine waits 0.3 seconds, then until every async scene load has
        /// finished, and then raises the finish event and tells the players.
        /// </summary>
        public void ServerEndActiveSceneLoading(object handle)
        {
            if (serverLoadingHandles.Remove(handle) == false || serverLoadingHandles.Count != 0)
            {
                return;
            }

            if(IsServer() == false && IsConnected())
            {
                return;
            }

            bIsServerActiveSceneLoading = false;

            if (serverActiveSceneFinishedCoroutine == null)
            {
                // Only one finish coroutine runs at a time. A new loading round stops the pending
                // one in ServerStartActiveSceneLoading.
                serverActiveSceneFinishedCoroutine = StartCoroutine(Coroutine());
            }

            IEnumerator Coroutine()
            {
                var wait = new WaitForSeconds(0.3f);
                yield return wait;

                while (!HawkSceneManager.HasFinishedAllSceneAsyncLoading())
                {
                    yield return wait;
                }

                OnServerFinishedLoadingScenes();
                HawkSendMessageOthers(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.ActiveSceneChanging_Finished, default);
            }
        }

        /// <summary>
        /// Brings a newly accepted remote player up to date. It sends, in this order: the network
        /// ids of each registered scene, every spawned prefab, the destroyed scene objects, the
        /// scene list, and a scene-change notice if one is in progress. The server's own connection
        /// is skipped.
        /// </summary>
        protected virtual void OnSetupPlayer(HawkConnection connection)
        {
            if (connection.Me)
            {
                return;
            }

            // Send Scene objects
            foreach (var pair in sceneNetworkBehaviours)
            {
                // Passes true so that behaviours destroyed since registration, which are still
                // listed, are left out.
                GetSceneObjectsMessage(ref sceneObjectsMessageCache, pair.Key, pair.Value, true);

                var messageBytes = sceneObjectsMessageCache.SerializeNonAlloc();
                HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.SceneObjects, messageBytes, connection);
            }

            // Spawned objects
            foreach (var networkBehaviour in spawnedNetworkBehaviours)
            {
                // A spawned root that Unity has already destroyed is skipped.
                if(networkBehaviour)
                {
                    var spawnMessageInformation = networkBehaviour.GetSpawnNetworkPrefabMessage();
                    var messageBytes = spawnMessageInformation.SerializeNonAlloc();
                    HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.SpawnNetworkPrefab, messageBytes, connection);
                }
            }

            // Destroyed codes go out in groups of at most 5 per message. For example, a scene with
            // 12 codes produces messages of 5, 5 and 2, and each scene starts a new group.
            if (destroyedSceneObjectsUniqueSceneCode.Count > 0)
            {
                List<int> objectids = new List<int>(5);
                foreach (var pair in destroyedSceneObjectsUniqueSceneCode)
                {
                    for (int i = 0; i < pair.Value.Count; i++)
                    {
                        objectids.Add(pair.Value[i]);

                        if (objectids.Count >= 5)
                        {
                            OnSetupPlayer_SendDestroyObjects(connection, pair.Key, objectids);
                            objectids.Clear();
                        }
                    }

                    if (objectids.Count > 0)
                    {
                        OnSetupPlayer_SendDestroyObjects(connection, pair.Key, objectids);
                        objectids.Clear();
                    }
                }
            }

            // Send unloaded and loaded scenes data
            if (loadedScenes.Count > 0)
            {
                // The first loaded scene is sent as the active scene and every later one as
                // additive.
                sceneBatchMessageCache.activeSceneData = loadedScenes[0];
                sceneBatchMessageCache.additiveScenesData.Clear();
                for (int i = 1; i < loadedScenes.Count; i++)
                {
                    sceneBatchMessageCache.additiveScenesData.Add(loadedScenes[i]);
                }

                var messageBytes = sceneBatchMessageCache.SerializeNonAlloc();
                HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.SceneBatch, messageBytes, connection);
            }
            else
            {
                // With no scene recorded, an empty active scene is sent. The client's IsValid
                // check then loads nothing, and it only tries to Flush.
                sceneBatchMessageCache.activeSceneData = new LoadUnloadSceneData();
                sceneBatchMessageCache.additiveScenesData.Clear();

                var messageBytes = sceneBatchMessageCache.SerializeNonAlloc();
                HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.SceneBatch, messageBytes, connection);
            }

            if (bIsServerActiveSceneLoading)
            {
                HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.ActiveSceneChanging_Started, default, connection);
            }
        }

        void OnSetupPlayer_SendDestroyObjects(HawkConnection connection, int sceneIndex, List<int> objectids)
        {
            var hawkScenesDestroyObjects = new HawkScenesDestroyObjects
            {
                sceneIndex = sceneIndex
            };

            hawkScenesDestroyObjects.uniqueSceneCodes.AddRange(objectids);
            var hawkScenesDestroyObjectsData = hawkScenesDestroyObjects.SerializeNonAlloc();
            HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.ScenesDestroyObjects, hawkScenesDestroyObjectsData, connection);
        }

        /// <summary>
        /// Together with OnServerFinishedLoadingScenes below, this flag makes each start and finish
        /// event fire once per transition, however many times they are called.
        /// </summary>
        void OnServerStartedLoadingScenes()
        {
            if(bIsServerLoadingScenes == true)
            {
                return;
            }

            bIsServerLoadingScenes = true;
            onActiveSceneChangingStarted?.Invoke();
        }

        void OnServerFinishedLoadingScenes()
        {
            if (bIsServerLoadingScenes == false)
            {
                return;
            }

            bIsServerLoadingScenes = false;
            onActiveSceneChangingFinished?.Invoke();
        }

        /// <summary>
        /// Entry point for bytes from the transport. It counts them, unwraps the base message into
        /// the reused messageCache and dispatches it.
        /// </summary>
        protected void OnMessageRecieved(HawkConnection sender, ArraySegment<byte> data)
        {
            recievesBytes += (ulong)data.Count;

            messageCache = messageCache.Deserialize(data);
            OnHawkMessageRecieved(sender, messageCache);
        }

        void OnHawkMessageRecieved(HawkConnection sender, HawkBaseMessage baseMessage)
        {
            OnReadMessage(sender, baseMessage.messageid, baseMessage.payload);
        }

        /// <summary>
        /// Every message, whatever its id, refreshes sender.LastMessageTime, and that is what keeps
        /// a client inside the server's 30-second timeout. Messages from a null sender are dropped.
        /// Ids from 0 to 100 that match no case are ignored.
        /// </summary>
        void OnReadMessage(HawkConnection sender, int messageid, ArraySegment<byte> data)
        {
            if (sender == null)
            {
                return;
            }

            sender.LastMessageTime = Time.time;

            // For example, id 101 goes to onMessageRecieved with its payload unchanged.
            if (messageid > 100) // Message
            {
                onMessageRecieved?.Invoke(sender, messageid, data);
                return;
            }

            switch ((HawkMessageType)messageid)
            {
                // Identification
                case HawkMessageType.Authenticator:
                    OnHandleMessage_Authenticator(sender, data);
                    break;
                case HawkMessageType.AuthenticatorRejectReason:
                    OnHandleMessage_AuthenticateRejectReason(sender, data);
                    break;

                // Needs Identification
                case HawkMessageType.PlayerInfo:
                    OnHandleMessage_PlayerInfo(sender, data);
                    break;
                case HawkMessageType.PlayerKick:
                    OnHandleMessage_Kick(sender, data);
                    break;

                case HawkMessageType.ServerInformation:
                    OnHandleMessage_ServerInformation(sender, data);
                    break;
                case HawkMessageType.QueuedMessages:
                    OnHandleMessage_QueuedMessages(sender, data);
                    break;
                case HawkMessageType.ActiveSceneChanging_Started:
                    OnHandleMessage_ActiveSceneChanging_Started(sender, data);
                    break;
                case HawkMessageType.ActiveSceneChanging_Finished:
                    OnHandleMessage_ActiveSceneChanging_Finished(sender, data);
                    break;
                // Accepted
                case HawkMessageType.NetworkObjectMessage:
                    OnHandleMessage_NetworkObject(sender, data);
                    break;
                case HawkMessageType.SpawnNetworkPrefab:
                    OnHandleMessage_SpawnNetworkPrefab(sender, data);
                    break;
                case HawkMessageType.Accepted:
                    OnHandleMessage_Accepted(sender, data);
                    break;
                case HawkMessageType.SceneObjects:
                    OnHandleMessage_SceneObjects(sender, data);
                    break;
                case HawkMessageType.SceneLoaded:
                    OnHandleMessage_SceneLoaded(sender, data);
                    break;
                case HawkMessageType.SceneUnloaded:
                    OnHandleMessage_SceneUnloaded(sender, data);
                    break;
                case HawkMessageType.SceneBatch:
                    OnHandleMessage_SceneBatch(sender, data);
                    break;
                case HawkMessageType.ScenesDestroyObjects:
                    OnHandleMessage_ScenesDestroyObjects(sender, data);
                    break;
                case HawkMessageType.PingPong:
                    OnHandleMessage_PingPong(sender, data);
                    break;
                case HawkMessageType.Timestep:
                    OnHandleMessage_Timestep(sender, data);
                    break;
                case HawkMessageType.DestroyNetworkObjectBatch:
                    OnHandleMessage_DestroyNetworkObjectBatch(sender, data);
                    break;
            }
        }


        /// <summary>
        /// The host has started changing scenes, so the client stops counting as flushed until it
        /// calls Flush again.
        /// </summary>
        void OnHandleMessage_ActiveSceneChanging_Started(HawkConnection sender, ArraySegment<byte> data)
        {
            bNetworkFlush = false;
            OnServerStartedLoadingScenes();
        }

        void OnHandleMessage_ActiveSceneChanging_Finished(HawkConnection sender, ArraySegment<byte> data)
        {
            OnServerFinishedLoadingScenes();
        }

        /// <summary>
        /// Unpacks a batch built by SendQueuedMessage and dispatches each inner message as if it
        /// had arrived alone. The inner payloads sit in the reusable slot buffers of
        /// queuedMessagesCache_Recieve and are valid only until the next batch is read.
        /// </summary>
        void OnHandleMessage_QueuedMessages(HawkConnection sender, ArraySegment<byte> data)
        {
            if(bReadingQueuedMessage == false)
            {
                bReadingQueuedMessage = true;
                try
                {
                    queuedReader.SeekZero();
                    queuedReader.Replace(data.Array, data.Count);
                    queuedMessagesCache_Recieve.Deserialize(queuedReader);

                    for (int i = 0; i < queuedMessagesCache_Recieve.messages.Count; i++)
                    {
                        OnHawkMessageRecieved(sender, queuedMessagesCache_Recieve.messages[i]);
                    }
                }
                catch(Exception e)
                {
                    // A malformed batch is logged. Inner messages already dispatched before the
                    // failure stay handled.
                    Debug.LogError(e.ToString());
                }
                finally
                {
                    bReadingQueuedMessage = false;
                }
            }
            else
            {
                Debug.LogError("Something has gone wrong with reading a Queued message: This could be that you have read a queued messaged inside a queued message");
            }
        }

        /// <summary>
        /// Only the host's view of the server information is accepted.
        /// </summary>
        void OnHandleMessage_ServerInformation(HawkConnection sender, ArraySegment<byte> data)
        {
            if (sender.IsHost == false)
            {
                return;
            }

            serverInformation = serverInformation.Deserialize(data);
        }

        /// <summary>
        /// Only a kick from the host counts. The reason is reported before the backend disconnects.
        /// </summary>
        void OnHandleMessage_Kick(HawkConnection sender, ArraySegment<byte> data)
        {
            if (sender.IsHost)
            {
                var kickMessage = data.Deserialize<HawkPlayerKickMessage>();
                
                OnKicked(kickMessage.reason);
                Disconnect();
            }
        }

        /// <summary>
        /// Runs the name exchange. The server sends an empty PlayerInfo once authentication
        /// succeeds, the client replies with its name, and the server then accepts it. The host's
        /// own connection gets its name locally through loopback.
        /// </summary>
        void OnHandleMessage_PlayerInfo(HawkConnection sender, ArraySegment<byte> data)
        {
            // A PlayerInfo from an unauthenticated connection is ignored. This is what makes
            // authentication come before acceptance.
            if (IsServer() && !sender.Authenticated)
            {
                return;
            }

            HawkPlayerInfoMessage identificationData = new HawkPlayerInfoMessage();
            // A client always fills in its own name and answers the host. The server does the same
            // only when handling its own loopback message.
            if (IsServer() && sender.Me || IsServer() == false)
            {
                identificationData.PlayerName = GetMyPlayerName();

                if (IsServer() == false)
                {
                    var messageBytes = identificationData.SerializeNonAlloc();
                    HawkSendMessageServer(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.PlayerInfo, messageBytes);
                }
            }

            if (IsServer())
            {
                if (sender.Me == false)
                {
                    // A remote player's name comes from the message; the host's own name was
                    // filled in above.
                    identificationData = identificationData.Deserialize(data);
                }

                sender.Name = identificationData.PlayerName;
                Debug.Log("PlayerInfo recieved: " + sender.Name);
                OnPlayerAccepted(sender);
            }
        }

        /// <summary>
        /// Messages from the host are challenges, which the client answers through the
        /// authenticator. Messages from other connections are responses, which the server verifies.
        /// On rejection the reason is sent first and the player is dropped 0.5 seconds later.
        /// </summary>
        void OnHandleMessage_Authenticator(HawkConnection sender, ArraySegment<byte> data)
        {
            if (authenticator == null)
            {
                return;
            }

            if (sender.IsHost)
            {
                Debug.Log("Handling Challenge From Server!");
                authenticator.ClientHandleChallenge(this, sender, data, delegate (ArraySegment<byte> responseMessage)
                {
                    HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.Authenticator, responseMessage, sender);
                });
            }
            else
            {
                Debug.Log("Recieved Challenge Response From Client!");
                authenticator.ServerVerifyChallengeResponse(this, sender, data, delegate (HawkConnection player)
                {
                    OnAuthenticationSucceeded(player);

                }, delegate (HawkConnection rejectPlayer, ArraySegment<byte> rejectReason)
                {
                    HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.AuthenticatorRejectReason, rejectReason, rejectPlayer);

                    // OnAuthenticationFailed leads to DisconnectPlayer, which waits a further 0.2
                    // seconds before removing the connection.
                    StartCoroutine(NetworkCoroutine.Wait(0.5f, delegate
                    {
                        OnAuthenticationFailed(rejectPlayer);
                    }));
                });
            }
        }

        /// <summary>
        /// Clients pass the host's rejection reason to their authenticator; the server ignores this
        /// message.
        /// </summary>
        void OnHandleMessage_AuthenticateRejectReason(HawkConnection sender, ArraySegment<byte> data)
        {
            if (IsServer())
            {
                return;
            }

            if (authenticator != null)
            {
                authenticator.ClientHandleReject(this, sender, data);
            }
        }

        /// <summary>
        /// Client side, accepted only from the host. Objects that exist are released or destroyed.
        /// Unknown ids are kept so that Assign can destroy the object when its spawn arrives later.
        /// </summary>
        void OnHandleMessage_DestroyNetworkObjectBatch(HawkConnection sender, ArraySegment<byte> data)
        {
            if (IsServer() || !sender.IsHost)
            {
                return;
            }

            destroyBatchCache = destroyBatchCache.Deserialize(data);

            for (int i = 0; i < destroyBatchCache.pendNetworkObjectIDs.Count; i++)
            {
                uint networkid = destroyBatchCache.pendNetworkObjectIDs[i];
                var networkObject = FindNetworkObject(networkid);

                if (networkObject != null && networkObject.GetNetworkBehaviour())
                {
                    if (Addressables.ReleaseInstance(networkObject.GetNetworkBehaviour().gameObject) == false)
                    {
                        Destroy(networkObject.GetNetworkBehaviour().gameObject);
                    }
                }
                else
                {
                    pendDestroyedSpawnedPrefabs.Add(networkid);
                }
            }
        }

        /// <summary>
        /// Clients adopt the host's timestep, which the host sends once per second.
        /// </summary>
        void OnHandleMessage_Timestep(HawkConnection sender, ArraySegment<byte> data)
        {
            if (IsServer() || !sender.IsHost)
            {
                return;
            }

            timestepCache = timestepCache.Deserialize(data);
            timeManager.SetStartTime(timestepCache.timestep);
        }

        /// <summary>
        /// The server echoes the payload straight back as unreliable. The client turns the elapsed
        /// time into ping, but only while a measurement is running, so stray echoes are ignored.
        /// </summary>
        void OnHandleMessage_PingPong(HawkConnection sender, ArraySegment<byte> data)
        {
            if(sender == null || sender.Me || pingStopwatch == null)
            {
                return;
            }

            if (IsServer())
            {
                HawkSendMessage(HawkDeliveryMethod.Unreliable, (byte)HawkMessageType.PingPong, data, sender);
                return;
            }

            if (pingStopwatch.IsRunning)
            {
                pingStopwatch.Stop();
                ping = (uint)pingStopwatch.ElapsedMilliseconds;
                pingStopwatch.Reset();
                onPing?.Invoke(ping);
            }
        }

        /// <summary>
        /// Client side: adds the host's destroyed codes to the scene's entry, keyed by the scene
        /// hash the host sent as sceneIndex. UpdateClientDestroyedSceneObjects applies them once
        /// the scene is registered.
        /// </summary>
        void OnHandleMessage_ScenesDestroyObjects(HawkConnection sender, ArraySegment<byte> data)
        {
            if (IsServer() || !sender.IsHost)
            {
                return;
            }

            var scenesDestroyObjects = data.Array.Deserialize<HawkScenesDestroyObjects>();
            if (destroyedSceneObjectsUniqueSceneCode.TryGetValue(scenesDestroyObjects.sceneIndex, out var uSCs))
            {
                uSCs.AddRange(scenesDestroyObjects.uniqueSceneCodes);
            }
            else
            {
                destroyedSceneObjectsUniqueSceneCode.Add(scenesDestroyObjects.sceneIndex, scenesDestroyObjects.uniqueSceneCodes);
            }
        }

        /// <summary>
        /// Accepted only from the host. It unflushes the session and starts loading the active
        /// scene and the additive scenes. If nothing is left loading, it flushes again straight
        /// away.
        /// </summary>
        protected virtual void OnHandleMessage_SceneBatch(HawkConnection sender, ArraySegment<byte> data)
        {
            if (!sender.IsHost)
            {
                return;
            }

            bNetworkFlush = false;
            sceneBatchMessageCache.Deserialize(data);

            if (sceneBatchMessageCache.activeSceneData.IsValid())
            {
                HawkSceneManager.LoadSceneAsync(sceneBatchMessageCache.activeSceneData);

                for (int i = 0; i < sceneBatchMessageCache.additiveScenesData.Count; i++)
                {
                    HawkSceneManager.LoadSceneAsync(sceneBatchMessageCache.additiveScenesData[i]);
                }
            }

            if (HawkSceneManager.HasFinishedAllSceneAsyncLoading())
            {
                Flush();
            }
        }

        /// <summary>
        /// The server only raises onPlayerUnloadedScene. A client drops the host ids that were
        /// still waiting for the scene's objects and queues the unload.
        /// </summary>
        void OnHandleMessage_SceneUnloaded(HawkConnection sender, ArraySegment<byte> data)
        {
            var sceneData = data.Array.Deserialize<LoadUnloadSceneData>();

            if (IsServer())
            {
                OnPlayerUnloadedScene(sender, sceneData);
                return;
            }

            var scene = sceneData.GetLoadedScene();
            if(string.IsNullOrEmpty(scene.path) == false)
            {
                var hashCode = scene.path.GetStableHashCode();
                pendNetworkObjects.RemoveAll(x => x.GetOriginalSceneHashCode() == hashCode);
            }

            HawkPendScene item = default;
            item.time = Time.time;
            item.timestep = sceneData.timestep;
            item.sceneData = sceneData;
            item.bLoad = false;

            clientPendScenes.Add(item);
            // LINQ's OrderBy keeps equal timesteps in arrival order, so the list stays sorted by
            // timestep with ties applied first-come.
            clientPendScenes = clientPendScenes.OrderBy(x => x.timestep).ToList();
        }

        /// <summary>
        /// The server only raises onPlayerLoadedScene. A client queues the load, applied from
        /// Update.
        /// </summary>
        void OnHandleMessage_SceneLoaded(HawkConnection sender, ArraySegment<byte> data)
        {
            var sceneData = data.Array.Deserialize<LoadUnloadSceneData>();

            if (IsServer())
            {
                OnPlayerLoadedScene(sender, sceneData);
                return;
            }

            HawkPendScene item = default;
            item.time = Time.time;
            item.timestep = sceneData.timestep;
            item.sceneData = sceneData;
            item.bLoad = true;

            clientPendScenes.Add(item);
            clientPendScenes = clientPendScenes.OrderBy(x => x.timestep).ToList();

            // A Single load replaces the world, so the client stays unflushed until the new scene
            // has loaded.
            if (sceneData.loadMode == LoadSceneMode.Single)
            {
                bNetworkFlush = false;
            }
        }

        /// <summary>
        /// Routes an RPC or state packet to its network object by id. The server takes these from
        /// itself and from accepted players; a client takes them only from the host.
        /// </summary>
        void OnHandleMessage_NetworkObject(HawkConnection sender, ArraySegment<byte> data)
        {
            if (IsServer() ? (!sender.Me && !players.Contains(sender)) : !sender.IsHost)
            {
                return;
            }

            localMessageCache = localMessageCache.Deserialize(data);
            var networkObject = FindNetworkObject(localMessageCache.networkid);

            if (networkObject != null)
            {
                try
                {
                    networkObject.ReceivePacket(sender, localMessageCache);
                }
                catch (Exception e)
                {
                    // Dont kill the entire receive process chain just because it threw an exception. otherwise
                    // attackers could requests random data to cause room-wide disconnect)
                    Debug.LogError("Networkid: " + networkObject.GetNetworkID() + "  Behaviour: " + networkObject.GetNetworkBehaviour() + " " + e.ToString());
                }
            }
            else
            {
                if (localMessageCache.bReliable && sender.IsHost)
                {
                    // A reliable host message for an id not created yet is kept for later. Its
                    // payload is copied because it may sit in the reusable slot buffer of a queued
                    // batch.
                    var copy = localMessageCache;
                    copy.payload = localMessageCache.payload.Copy();
                    pendReliableNetworkObjectMessages.Add(copy);
                }
            }
        }

        /// <summary>
        /// The spawn is only queued here. UpdatePendSpawnedPrefabs applies it once the client is
        /// ready.
        /// </summary>
        void OnHandleMessage_SpawnNetworkPrefab(HawkConnection sender, ArraySegment<byte> data)
        {
            if (IsServer() || !sender.IsHost)
            {
                return;
            }

            var message = data.Array.Deserialize<HawkSpawnNetworkPrefab>();
            pendPrefabs.Add(message);
        }

        /// <summary>
        /// Instantiates the prefab the host named. A directly referenced prefab is created
        /// synchronously. An Addressables reference is handled in the same call if its handle has
        /// already completed, and otherwise by a coroutine once it loads.
        /// </summary>
        void SpawnNetworkPrefabMessage(HawkSpawnNetworkPrefab message)
        {
            if (registeredNetworkBehavioursDicRaw.TryGetValue(message.prefabAssetid, out var networkBehaviourRaw))
            {
                var instance = Instantiate<HawkNetworkBehaviour>(networkBehaviourRaw, message.position, message.rotation);
                if (instance)
                {
                    SpawnNetworkPrefabMessage_Internal(instance.gameObject, message);
                }
            }
            else if (registeredNetworkBehavioursDic.TryGetValue(message.prefabAssetid, out var reference))
            {
                var handle = reference.InstantiateAsync(message.position, message.rotation);
                if (handle.IsDone)
                {
                    if (handle.Status == AsyncOperationStatus.Succeeded)
                    {
                        var gameObject = handle.Result;
                        if (gameObject)
                        {
                            SpawnNetworkPrefabMessage_Internal(gameObject, message);
                        }
                    }
                }
                else
                {
                    StartCoroutine(Coroutine());
                    IEnumerator Coroutine()
                    {
                        yield return handle;

                        if (handle.Status == AsyncOperationStatus.Succeeded)
                        {
                            var instance = handle.Result;

                            if (instance)
                            {
                                SpawnNetworkPrefabMessage_Internal(instance, message);
                            }
                        }
                    }
                }
            }
            else
            {
                Debug.LogError("Prefab assetid: " + message.prefabAssetid + " is not registered");
            }
        }

        /// <summary>
        /// Turns each HawkNetworkBehaviour in the new instance, including inactive ones, into a
        /// network object. Each one gets the host id plus its index, and the spawn message and
        /// owner flag are applied before Initialize. The awaited object, if any, is handed to each
        /// behaviour before setup.
        /// </summary>
        void SpawnNetworkPrefabMessage_Internal(GameObject instance, HawkSpawnNetworkPrefab message)
        {
            var allNetworkBehaviours = RentInstantiateCache();
            allNetworkBehaviours.Clear();

            instance.GetComponentsInChildren<HawkNetworkBehaviour>(true, allNetworkBehaviours);

            var count = allNetworkBehaviours.Count;
            for (int i = 0; i < count; i++)
            {
                var networkBehaviour = allNetworkBehaviours[i];
                if (networkBehaviour)
                {
                    // For example, with networkid 40, the root and two children get 40, 41 and 42.
                    // This matches the host only if its ids for the hierarchy run consecutively in
                    // the same order.
                    var networkObject = new HawkNetworkObject(this, networkBehaviour, message.networkid + (uint)i);

                    if (networkObject != null)
                    {
                        if (message.bAwaitForNetworkid)
                        {
                            var awaited = FindNetworkBehaviour(message.awaitForNetworkid);
                            if(!awaited)
                            {
                                Debug.LogWarning("Something went wrong awaited object with network id " + message.awaitForNetworkid + " doesn't exist");
                            }
                            else
                            {
                                networkBehaviour.AwaitedObjectRecieved(awaited);
                            }
                        }

                        networkBehaviour.SetSpawnNetworkPrefabMessage(message);
                        networkBehaviour.SetIsSpawnedObject(true);
                        // The owner flag is set before Initialize so that it is already in place
                        // when the setup callbacks run, and set again afterwards.
                        networkObject.ForceSetOwner(message.bIsOwner);
                        networkBehaviour.Initialize(networkObject);
                        networkObject.ForceSetOwner(message.bIsOwner);
                    }
                }
            }

            ReturnInstantiateCache(allNetworkBehaviours);
        }

        /// <summary>
        /// Reaching here means the host has accepted this client, so the session counts as
        /// connected from now on.
        /// </summary>
        void OnHandleMessage_Accepted(HawkConnection sender, ArraySegment<byte> data)
        {
            OnConnect();
        }

        /// <summary>
        /// Client side: pairs each host id with a local scene behaviour by scene hash and code. A
        /// behaviour already waiting is initialized at once. Otherwise a placeholder is kept until
        /// registration reaches that code.
        /// </summary>
        void OnHandleMessage_SceneObjects(HawkConnection sender, ArraySegment<byte> data)
        {
            if (IsServer() || !sender.IsHost)
            {
                return;
            }

            sceneObjectsMessageCache.Deserialize(data);
            if (sceneObjectsMessageCache != null)
            {
                for (int i = 0; i < sceneObjectsMessageCache.networkids.Count; i++)
                {
                    var networkid = sceneObjectsMessageCache.networkids[i];
                    var uniqueSceneCode = sceneObjectsMessageCache.unqiueSceneCodes[i];

                    // The lambda reads sceneHash from the cache, which stays unchanged for the
                    // whole loop.
                    var find = pendNetworkBehaviours.FindIndex(x => x.GetOriginalSceneHashCode() == sceneObjectsMessageCache.sceneHash && x.GetUniqueSceneCode() == uniqueSceneCode);
                    if(find >= 0)
                    {
                        var behaviour = pendNetworkBehaviours[find];
                        pendNetworkBehaviours.RemoveAt(find);

                                var networkObject = new HawkNetworkObject(this, behaviour, networkid);
                                if (networkObject != null)
                                {
                                    behaviour.Initialize(networkObject);
                                }
                    }
                    else
                    {
                        var networkObject = new HawkNetworkObject(this, networkid, uniqueSceneCode, sceneObjectsMessageCache.sceneHash);
                        pendNetworkObjects.Add(networkObject);
                    }
                }
            }
        }

        /// <summary>
        /// Instantiates a network prefab which will automatically destroy on the network once all connections have disconnected
        /// </summary>
        /// <param name="prefab"></param>
        /// <param name="position"></param>
        /// <param name="rotation"></param>
        /// <param name="owner"></param>
        /// <param name="bSendTransform"></param>
        public void InstantiateNetworkPrefab(Guid guid, Action<HawkNetworkBehaviour> onComplete = null, Vector3? position = null, Quaternion? rotation = null, HawkConnection owner = null, bool bSendTransform = false, Action<GameObject> preInitialize = null, uint? awaitNetworkid = null)
        {
            // Looks up the registered asset, Addressables table first, and forwards to the
            // overload for its kind. An unknown GUID logs an error and reports null.
            var asset = GetNetworkPrefab(guid);

            if(asset is AssetReference reference)
            {
                InstantiateNetworkPrefab(reference, onComplete, position, rotation, owner, bSendTransform, preInitialize, awaitNetworkid);
                return;
            }

            if(asset is HawkNetworkBehaviour networkBehaviour && networkBehaviour)
            {
                InstantiateNetworkPrefab(networkBehaviour.gameObject, onComplete, position, rotation, owner, bSendTransform, preInitialize, awaitNetworkid);
                return;
            }

            Debug.LogError("Error: AssetReference is null");
            onComplete?.Invoke(null);
        }

        public void InstantiateNonNetworkedPrefab(Guid guid, Action<HawkNetworkBehaviour> onComplete = null, Vector3? position = null, Quaternion? rotation = null)
        {
            // Same lookup as above, but the copy is only local and is not networked.
            var asset = GetNetworkPrefab(guid);

            if (asset is AssetReference reference)
            {
                InstantiateNonNetworkedPrefab(reference, onComplete, position, rotation);
                return;
            }

            if (asset is HawkNetworkBehaviour networkBehaviour && networkBehaviour)
            {
                InstantiateNonNetworkedPrefab(networkBehaviour.gameObject, onComplete, position, rotation);
                return;
            }

            Debug.LogError("Error: AssetReference is null");
            onComplete?.Invoke(null);
        }

        /// <summary>
        /// Creates a local copy whose behaviours are fake-initialized, so none of them registers or
        /// networks. The callback gets the first behaviour found, or null. An instance that has no
        /// behaviour is released again.
        /// </summary>
        public void InstantiateNonNetworkedPrefab(AssetReference prefab, Action<HawkNetworkBehaviour> onComplete = null, Vector3? position = null, Quaternion? rotation = null)
        {
            Vector3 positionValue = Vector3.zero;
            Quaternion rotationValue = Quaternion.identity;
            if (position != null)
            {
                positionValue = position.Value;
            }

            if (rotation != null)
            {
                rotationValue = rotation.Value;
            }

            var handle = prefab.InstantiateAsync(positionValue, rotationValue);
            StartCoroutine(Coroutine());
            IEnumerator Coroutine()
            {
                yield return handle;

                if (handle.Status == AsyncOperationStatus.Succeeded)
                {
                    var allNetworkBehaviours = RentInstantiateCache();
                    allNetworkBehaviours.Clear();

                    var instance = handle.Result;
                    if (instance)
                    {
                        // Without includeInactive, only active behaviours are fake-initialized.
                        instance.GetComponentsInChildren<HawkNetworkBehaviour>(allNetworkBehaviours);
                        for (int i = 0; i < allNetworkBehaviours.Count; i++)
                        {
                            var networkBehaviour = allNetworkBehaviours[i];
                            if (networkBehaviour)
                            {
                                networkBehaviour.FakeInitialize();
                            }
                        }
                    }

                    if (allNetworkBehaviours.Count > 0)
                    {
                        onComplete?.Invoke(allNetworkBehaviours[0]);
                    }
                    else
                    {
                        Debug.LogError(instance.name + " doesn't contain a " + typeof(HawkNetworkBehaviour));
                        onComplete?.Invoke(null);
                        Addressables.ReleaseInstance(instance);
                    }
                    ReturnInstantiateCache(allNetworkBehaviours);
                }
                else
                {
                    onComplete?.Invoke(null);
                }
            }
        }

        /// <summary>
        /// Synchronous local copy that returns the first behaviour found, or null.
        /// </summary>
        public HawkNetworkBehaviour InstantiateNonNetworkedPrefab(GameObject prefab, Vector3? position = null, Quaternion? rotation = null)
        {
            Vector3 positionValue = Vector3.zero;
            Quaternion rotationValue = Quaternion.identity;
            if (position != null)
            {
                positionValue = position.Value;
            }

            if (rotation != null)
            {
                rotationValue = rotation.Value;
            }

            var allNetworkBehaviours = RentInstantiateCache();
            allNetworkBehaviours.Clear();

            GameObject instantiated = Instantiate(prefab, positionValue, rotationValue);
            if (instantiated)
            {
                instantiated.GetComponentsInChildren(allNetworkBehaviours);
                for (int i = 0; i < allNetworkBehaviours.Count; i++)
                {
                    var networkBehaviour = allNetworkBehaviours[i];
                    if (networkBehaviour)
                    {
                        networkBehaviour.FakeInitialize();
                    }
                }
            }

            var foundCount = allNetworkBehaviours.Count;
            // The first behaviour is read before the list goes back to the pool, because returning
            // it clears the list.
            var first = foundCount > 0 ? allNetworkBehaviours[0] : null;
            ReturnInstantiateCache(allNetworkBehaviours);
            if (foundCount > 0)
            {
                return first;
            }
            else
            {
                Debug.LogError(prefab.name + " doesn't contain a " + typeof(HawkNetworkBehaviour));
            }

            return null;
        }

        /// <summary>
        /// Same as the synchronous version, but the result is delivered through onComplete.
        /// </summary>
        public void InstantiateNonNetworkedPrefab(GameObject prefab, Action<HawkNetworkBehaviour> onComplete = null, Vector3? position = null, Quaternion? rotation = null)
        {
            Vector3 positionValue = Vector3.zero;
            Quaternion rotationValue = Quaternion.identity;
            if (position != null)
            {
                positionValue = position.Value;
            }

            if (rotation != null)
            {
                rotationValue = rotation.Value;
            }

            var allNetworkBehaviours = RentInstantiateCache();
            allNetworkBehaviours.Clear();

            GameObject instantiated = Instantiate(prefab, positionValue, rotationValue);
            if (instantiated)
            {
                instantiated.GetComponentsInChildren(allNetworkBehaviours);
                for (int i = 0; i < allNetworkBehaviours.Count; i++)
                {
                    var networkBehaviour = allNetworkBehaviours[i];
                    if (networkBehaviour)
                    {
                        networkBehaviour.FakeInitialize();
                    }
                }
            }

            if (allNetworkBehaviours.Count > 0)
            {
                onComplete?.Invoke(allNetworkBehaviours[0]);
            }
            else
            {
                Debug.LogError(prefab.name + " doesn't contain a " + typeof(HawkNetworkBehaviour));
                onComplete?.Invoke(null);
            }
            ReturnInstantiateCache(allNetworkBehaviours);
        }

        /// <summary>
        /// Server-only networked spawn from an Addressables reference. It validates the owner, the
        /// awaited object and the registration, loads asynchronously, networks every behaviour and
        /// then announces the root to the players. Every failure path reports null through
        /// onComplete. On a client it reports null straight away.
        /// </summary>
        public void InstantiateNetworkPrefab(AssetReference prefab, Action<HawkNetworkBehaviour> onComplete = null, Vector3? position = null, Quaternion? rotation = null, HawkConnection owner = null, bool bSendTransform = false, Action<GameObject> preInitialize = null, uint? awaitNetworkid = null)
        {
            if (prefab == null || prefab.RuntimeKeyIsValid() == false)
            {
                onComplete?.Invoke(null);
                return;
            }

            if (IsServer())
            {
                // With no owner given, the host owns the object. An explicit owner must already be
                // an accepted player.
                if (owner == null)
                {
                    owner = me;
                }
                else
                {
                    if (players.Contains(owner) == false)
                    {
                        onComplete?.Invoke(null);
                        return;
                    }
                }

                HawkNetworkBehaviour awaitedBehaviour = null;
                if (awaitNetworkid != null)
                {
                    awaitedBehaviour = FindNetworkBehaviour(awaitNetworkid.Value);
                    if (!awaitedBehaviour)
                    {
                        Debug.LogError("Cannot spawn " + prefab.AssetGUID + " because awaited object with network id " + awaitNetworkid.Value + " doesn't exist");
                        onComplete?.Invoke(null);
                        return;
                    }
                }

                // A GUID that does not parse skips the registration check and goes ahead.
                if (Guid.TryParse(prefab.AssetGUID, out var guid) && !registeredNetworkBehavioursDic.ContainsKey(guid) && !registeredNetworkBehavioursDicRaw.ContainsKey(guid))
                {
                    Debug.LogError("Network Prefab is not registered " + prefab.AssetGUID);
                    onComplete?.Invoke(null);
                    return;
                }

                Vector3 positionValue = Vector3.zero;
                Quaternion rotationValue = Quaternion.identity;
                if (position != null)
                {
                    positionValue = position.Value;
                }

                if (rotation != null)
                {
                    rotationValue = rotation.Value;
                }

                var handle = prefab.InstantiateAsync(positionValue, rotationValue);
                StartCoroutine(Coroutine());

                IEnumerator Coroutine()
                {
                    yield return handle;

                    if (handle.Status == AsyncOperationStatus.Succeeded)
                    {
                        // The instance's root must carry the HawkNetworkBehaviour; otherwise it is
                        // logged and null is reported.
                        var networkBehaviour = handle.Result.GetComponent<HawkNetworkBehaviour>();

                        if (networkBehaviour)
                        {
                            var allNetworkBehaviours = RentInstantiateCache();
                            allNetworkBehaviours.Clear();

                            if (networkBehaviour)
                            {
                                preInitialize?.Invoke(networkBehaviour.gameObject);
                                networkBehaviour.GetComponentsInChildren<HawkNetworkBehaviour>(true, allNetworkBehaviours);
                                var count = allNetworkBehaviours.Count;
                                for (int i = 0; i < count; i++)
                                {
                                    var networkBehaviourChild = allNetworkBehaviours[i];
                                    if (networkBehaviourChild)
                                    {
                                        // Clients rebuild these ids as the root's id plus the
                                        // index in this same GetComponentsInChildren order.
                                        var networkObject = new HawkNetworkObject(this, networkBehaviourChild);

                                        if (networkObject != null)
                                        {
                                            if (awaitNetworkid != null)
                                            {
                                                networkBehaviourChild.AwaitedObjectRecieved(awaitedBehaviour);
                                            }

                                            networkBehaviourChild.SetSendTransform(bSendTransform);
                                            networkBehaviourChild.SetIsSpawnedObject(true);
                                            // Ownership is assigned before Initialize so the setup
                                            // callbacks see it. ForceSetOwner then records whether
                                            // the owner is the local player.
                                            networkObject.AssignOwnership(owner, false);
                                            networkBehaviourChild.Initialize(networkObject);
                                            networkObject.ForceSetOwner(owner.Me);
                                        }
                                    }
                                }

                                // Index 0 is the instance's root, which carries the
                                // HawkNetworkBehaviour checked above.
                                var parent = allNetworkBehaviours[0];
                                if (parent)
                                {
                                    var networkObject = parent.networkObject;
                                    if (networkObject != null)
                                    {
                                        HawkSpawnNetworkPrefab spawnNetworkObjectMessage = default;
                                        spawnNetworkObjectMessage.prefabAssetid = networkBehaviour.GetAssetId();
                                        spawnNetworkObjectMessage.networkid = networkObject.GetNetworkID();
                                        spawnNetworkObjectMessage.bSendTransform = bSendTransform;
                                        spawnNetworkObjectMessage.position = positionValue;
                                        spawnNetworkObjectMessage.rotation = rotationValue;
                                        spawnNetworkObjectMessage.bIsOwner = false;
                                        // Clients hold this spawn until their own current scene
                                        // hash matches this value.
                                        spawnNetworkObjectMessage.sceneHash = currentSceneHash;
                                        if (awaitNetworkid != null)
                                        {
                                            spawnNetworkObjectMessage.bAwaitForNetworkid = true;
                                            spawnNetworkObjectMessage.awaitForNetworkid = awaitNetworkid.Value;
                                        }

                                        // The struct is stored with bIsOwner false. Players who
                                        // join later receive that copy, so none of them is told it
                                        // owns the object.
                                        parent.SetSpawnNetworkPrefabMessage(spawnNetworkObjectMessage);

                                        // Everyone except the owner and the host receives the copy
                                        // without ownership. The owner is sent its own copy below.
                                        for (int i = 0; i < players.Count; i++)
                                        {
                                            var player = players[i];
                                            if (player == owner || player.Me)
                                            {
                                                continue;
                                            }
                                            nonAllocConnections.Add(player);
                                        }

                                        // Recorded so that OnSetupPlayer sends this spawn to
                                        // players who join later.
                                        spawnedNetworkBehaviours.Add(parent);

                                        var messageData = spawnNetworkObjectMessage.SerializeNonAlloc();

                                        // Sends without the owner in the list
                                        HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.SpawnNetworkPrefab, messageData, nonAllocConnections);
                                        nonAllocConnections.Clear();

                                        // Send just the owner with ownership property
                                        if (!owner.Me)
                                        {
                                            spawnNetworkObjectMessage.bIsOwner = true;
                                            var messageDataSpecific = spawnNetworkObjectMessage.SerializeNonAlloc();
                                            HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.SpawnNetworkPrefab, messageDataSpecific, owner);
                                        }

                                        onComplete?.Invoke(parent);
                                    }
                                }

                                ReturnInstantiateCache(allNetworkBehaviours);
                                // The success path leaves here, skipping the null callback below.
                                yield break; // Exit!
                            }
                            else
                            {
                                Debug.LogError("NetworkPrefab " + handle.Result.name + " is not registered with the NetworkManager");
                                if(Addressables.ReleaseInstance(networkBehaviour.gameObject) == false)
                                {
                                    Destroy(networkBehaviour.gameObject);
                                }
                            }
                        }
                        else
                        {
                            Debug.LogError("NetworkPrefab " + handle.Result.name + " is not registered with the NetworkManager or is null");
                        }
                    }

                    // Error occured
                    onComplete?.Invoke(null);
                }
            }
            else
            {
                onComplete?.Invoke(null);
            }
        }

        /// <summary>
        /// Synchronous variant for a directly referenced prefab. It runs the same checks, ownership
        /// and messages as the Addressables version and reports through onComplete.
        /// </summary>
        public void InstantiateNetworkPrefab(GameObject prefab, Action<HawkNetworkBehaviour> onComplete = null, Vector3? position = null, Quaternion? rotation = null, HawkConnection owner = null, bool bSendTransform = false, Action<GameObject> preInitialize = null, uint? awaitNetworkid = null)
        {
            if (prefab == null)
            {
                onComplete?.Invoke(null);
                return;
            }

            if (IsServer())
            {
                if (owner == null)
                {
                    owner = me;
                }
                else
                {
                    if (players.Contains(owner) == false)
                    {
                        onComplete?.Invoke(null);
                        return;
                    }
                }

                HawkNetworkBehaviour awaitedBehaviour = null;
                if (awaitNetworkid != null)
                {
                    awaitedBehaviour = FindNetworkBehaviour(awaitNetworkid.Value);
                    if (!awaitedBehaviour)
                    {
                        Debug.LogError("Cannot spawn " + prefab.name + " because awaited object with network id " + awaitNetworkid.Value + " doesn't exist");
                        onComplete?.Invoke(null);
                        return;
                    }
                }

                var networkBehaviour = prefab.GetComponent<HawkNetworkBehaviour>();
                if (networkBehaviour)
                {
                    // The prefab's asset id must be in one of the two registration tables; clients
                    // look it up there to rebuild the object.
                    var assetid = networkBehaviour.GetAssetId();
                    if (!registeredNetworkBehavioursDic.ContainsKey(assetid) && !registeredNetworkBehavioursDicRaw.ContainsKey(assetid))
                    {
                        Debug.LogError("Network Prefab is not registered " + prefab.name, prefab);
                        onComplete?.Invoke(null);
                        return;
                    }

                    Vector3 positionValue = Vector3.zero;
                    Quaternion rotationValue = Quaternion.identity;
                    if (position != null)
                    {
                        positionValue = position.Value;
                    }

                    if (rotation != null)
                    {
                        rotationValue = rotation.Value;
                    }

                    var allNetworkBehaviours = RentInstantiateCache();
                    allNetworkBehaviours.Clear();

                    GameObject instance = Instantiate(prefab, positionValue, rotationValue);
                    if (instance)
                    {
                        preInitialize?.Invoke(instance);
                        instance.GetComponentsInChildren<HawkNetworkBehaviour>(true, allNetworkBehaviours);
                        int count = allNetworkBehaviours.Count;

                        // An instance with no HawkNetworkBehaviour is released or destroyed and
                        // reported as null.
                        if (count == 0)
                        {
                            Debug.LogError(prefab.name + " doesn't contain a " + typeof(HawkNetworkBehaviour));
                            if (Addressables.ReleaseInstance(instance) == false)
                            {
                                Destroy(instance);
                            }

                            onComplete?.Invoke(null);
                            ReturnInstantiateCache(allNetworkBehaviours);
                            return;
                        }

                        for (int i = 0; i < count; i++)
                        {
                            HawkNetworkBehaviour behaviour = allNetworkBehaviours[i];
                            if (behaviour)
                            {
                                HawkNetworkObject networkObject = new HawkNetworkObject(this, behaviour);
                                if (networkObject != null)
                                {
                                    if (awaitNetworkid != null)
                                    {
                                        behaviour.AwaitedObjectRecieved(awaitedBehaviour);
                                    }

                                    behaviour.SetSendTransform(bSendTransform);
                                    behaviour.SetIsSpawnedObject(true);
                                    networkObject.AssignOwnership(owner, false);
                                    behaviour.Initialize(networkObject);
                                    networkObject.ForceSetOwner(owner.Me);
                                }
                            }
                        }

                        var parent = allNetworkBehaviours[0];
                        if (parent)
                        {
                            var parentNetworkObject = parent.networkObject;
                            if (parentNetworkObject != null)
                            {
                                HawkSpawnNetworkPrefab spawnNetworkObjectMessage = default;
                                spawnNetworkObjectMessage.prefabAssetid = assetid;
                                spawnNetworkObjectMessage.networkid = parentNetworkObject.GetNetworkID();
                                spawnNetworkObjectMessage.bSendTransform = bSendTransform;
                                spawnNetworkObjectMessage.position = positionValue;
                                spawnNetworkObjectMessage.rotation = rotationValue;
                                spawnNetworkObjectMessage.bIsOwner = false;
                                spawnNetworkObjectMessage.sceneHash = currentSceneHash;
                                if (awaitNetworkid != null)
                                {
                                    spawnNetworkObjectMessage.bAwaitForNetworkid = true;
                                    spawnNetworkObjectMessage.awaitForNetworkid = awaitNetworkid.Value;
                                }

                                parent.SetSpawnNetworkPrefabMessage(spawnNetworkObjectMessage);

                                for (int i = 0; i < players.Count; i++)
                                {
                                    var player = players[i];
                                    if (player == owner || player.Me)
                                    {
                                        continue;
                                    }
                                    nonAllocConnections.Add(player);
                                }

                                spawnedNetworkBehaviours.Add(parent);

                                var messageData = spawnNetworkObjectMessage.SerializeNonAlloc();

                                // Sends without the owner in the list
                                HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.SpawnNetworkPrefab, messageData, nonAllocConnections);
                                nonAllocConnections.Clear();

                                // Send just the owner with ownership property
                                if (!owner.Me)
                                {
                                    spawnNetworkObjectMessage.bIsOwner = true;
                                    var messageDataSpecific = spawnNetworkObjectMessage.SerializeNonAlloc();
                                    HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.SpawnNetworkPrefab, messageDataSpecific, owner);
                                }

                                onComplete?.Invoke(parent);
                            }
                        }

                        ReturnInstantiateCache(allNetworkBehaviours);
                        return;
                    }
                    else
                    {
                        Debug.LogError("NetworkPrefab " + prefab.name + " is not registered with the NetworkManager");
                    }
                }
                else
                {
                    Debug.LogError("NetworkPrefab " + prefab.name + " is not registered with the NetworkManager or is null");
                }
            }

            onComplete?.Invoke(null);
        }

        /// <summary>
        /// Same flow as above, but it returns the spawned root, or null, instead of using a
        /// callback.
        /// </summary>
        public HawkNetworkBehaviour InstantiateNetworkPrefab(GameObject prefab, Vector3? position = null, Quaternion? rotation = null, HawkConnection owner = null, bool bSendTransform = false, Action<GameObject> preInitialize = null, uint? awaitNetworkid = null)
        {
            if (prefab == null)
            {
                return null;
            }

            if (IsServer())
            {
                if (owner == null)
                {
                    owner = me;
                }
                else
                {
                    if (players.Contains(owner) == false)
                    {
                        return null;
                    }
                }

                HawkNetworkBehaviour awaitedBehaviour = null;
                if (awaitNetworkid != null)
                {
                    awaitedBehaviour = FindNetworkBehaviour(awaitNetworkid.Value);
                    if (!awaitedBehaviour)
                    {
                        Debug.LogError("Cannot spawn " + prefab.name + " because awaited object with network id " + awaitNetworkid.Value + " doesn't exist");
                        return null;
                    }
                }

                var networkBehaviour = prefab.GetComponent<HawkNetworkBehaviour>();
                if (networkBehaviour)
                {
                    var assetid = networkBehaviour.GetAssetId();
                    if (!registeredNetworkBehavioursDic.ContainsKey(assetid) && !registeredNetworkBehavioursDicRaw.ContainsKey(assetid))
                    {
                        Debug.LogError("Network Prefab is not registered " + prefab.name, prefab);
                        return null;
                    }

                    Vector3 positionValue = Vector3.zero;
                    Quaternion rotationValue = Quaternion.identity;
                    if (position != null)
                    {
                        positionValue = position.Value;
                    }

                    if (rotation != null)
                    {
                        rotationValue = rotation.Value;
                    }

                    var allNetworkBehaviours = RentInstantiateCache();
                    allNetworkBehaviours.Clear();

                    GameObject instance = Instantiate(prefab, positionValue, rotationValue);
                    if (instance)
                    {
                        preInitialize?.Invoke(instance);
                        instance.GetComponentsInChildren<HawkNetworkBehaviour>(true, allNetworkBehaviours);
                        int count = allNetworkBehaviours.Count;

                        if (count > 0)
                        {
                            for (int i = 0; i < count; i++)
                            {
                                HawkNetworkBehaviour behaviour = allNetworkBehaviours[i];
                                if (behaviour)
                                {
                                    HawkNetworkObject networkObject = new HawkNetworkObject(this, behaviour);
                                    if (networkObject != null)
                                    {
                                        if (awaitNetworkid != null)
                                        {
                                            behaviour.AwaitedObjectRecieved(awaitedBehaviour);
                                        }

                                        behaviour.SetSendTransform(bSendTransform);
                                        behaviour.SetIsSpawnedObject(true);
                                        networkObject.AssignOwnership(owner, false);
                                        behaviour.Initialize(networkObject);
                                        networkObject.ForceSetOwner(owner.Me);
                                    }
                                }
                            }
                        }
                        else
                        {
                            Debug.LogError(prefab.name + " doesn't contain a " + typeof(HawkNetworkBehaviour));
                            if (Addressables.ReleaseInstance(instance) == false)
                            {
                                Destroy(instance);
                            }

                            ReturnInstantiateCache(allNetworkBehaviours);
                            return null;
                        }

                        var parent = allNetworkBehaviours[0];
                        if (parent)
                        {
                            var networkObject = parent.networkObject;
                            if (networkObject != null)
                            {
                                HawkSpawnNetworkPrefab spawnNetworkObjectMessage = default;
                                spawnNetworkObjectMessage.prefabAssetid = networkBehaviour.GetAssetId();
                                spawnNetworkObjectMessage.networkid = networkObject.GetNetworkID();
                                spawnNetworkObjectMessage.bSendTransform = bSendTransform;
                                spawnNetworkObjectMessage.position = positionValue;
                                spawnNetworkObjectMessage.rotation = rotationValue;
                                spawnNetworkObjectMessage.bIsOwner = false;
                                spawnNetworkObjectMessage.sceneHash = currentSceneHash;
                                if (awaitNetworkid != null)
                                {
                                    spawnNetworkObjectMessage.bAwaitForNetworkid = true;
                                    spawnNetworkObjectMessage.awaitForNetworkid = awaitNetworkid.Value;
                                }

                                parent.SetSpawnNetworkPrefabMessage(spawnNetworkObjectMessage);

                                for (int i = 0; i < players.Count; i++)
                                {
                                    var player = players[i];
                                    if (player == owner || player.Me)
                                    {
                                        continue;
                                    }
                                    nonAllocConnections.Add(player);
                                }

                                spawnedNetworkBehaviours.Add(parent);

                                var messageData = spawnNetworkObjectMessage.SerializeNonAlloc();

                                // Sends without the owner in the list
                                HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.SpawnNetworkPrefab, messageData, nonAllocConnections);
                                nonAllocConnections.Clear();

                                // Send just the owner with ownership property
                                if (!owner.Me)
                                {
                                    spawnNetworkObjectMessage.bIsOwner = true;
                                    var messageDataSpecific = spawnNetworkObjectMessage.SerializeNonAlloc();
                                    HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.SpawnNetworkPrefab, messageDataSpecific, owner);
                                }

                                ReturnInstantiateCache(allNetworkBehaviours);
                                return parent;
                            }
                        }

                        ReturnInstantiateCache(allNetworkBehaviours);
                        return null;
                    }
                    else
                    {
                        Debug.LogError("NetworkPrefab " + prefab.name + " is not registered with the NetworkManager");
                    }
                }
                else
                {
                    Debug.LogError("NetworkPrefab " + prefab.name + " is not registered with the NetworkManager or is null");
                }
            }

            return null;
        }

        /// <summary>
        /// Network overrides
        /// </summary>

        /// <param name="deliveryMethod"></param>
        /// <param name="messageid"></param>
        /// <param name="payload"></param>
        public void HawkSendMessageServer(HawkDeliveryMethod deliveryMethod, byte messageid, ArraySegment<byte> payload)
        {
            // On the host itself, host is the local connection, so this delivers by loopback.
            HawkSendMessage(deliveryMethod, messageid, payload, host);
        }

        public void HawkSendMessageOthers(HawkDeliveryMethod deliveryMethod, byte messageid, ArraySegment<byte> payload, HawkConnection exceptConnection = null)
        {
            HawkSendMessageOthers(deliveryMethod, messageid, payload, true, exceptConnection);
        }

        /// <summary>
        /// Sends to every accepted player except the local one and exceptConnection. The local
        /// player is never reached through this method.
        /// </summary>
        public void HawkSendMessageOthers(HawkDeliveryMethod deliveryMethod, byte messageid, ArraySegment<byte> payload, bool bQueuePacket, HawkConnection exceptConnection = null)
        {
            for (int i = 0; i < players.Count; i++)
            {
                var player = players[i];
                if (player.Me || player == exceptConnection)
                {
                    continue;
                }
                nonAllocConnections.Add(player);
            }
            HawkSendMessage(deliveryMethod, messageid, payload, nonAllocConnections, bQueuePacket);
            nonAllocConnections.Clear();
        }

        public void HawkSendMessageAll(HawkDeliveryMethod deliveryMethod, byte messageid, ArraySegment<byte> payload)
        {
            // Includes the local player, who receives the message by loopback after the remote
            // sends.
            HawkSendMessage(deliveryMethod, messageid, payload, players);
        }

        public void HawkSendMessage(HawkDeliveryMethod deliveryMethod, byte messageid, ArraySegment<byte> payload, params HawkConnection[] connections)
        {
            // Casting the array to IList selects the overload with batching enabled.
            HawkSendMessage(deliveryMethod, messageid, payload, (IList<HawkConnection>)connections);
        }

        /// <summary>
        /// Sends a message to multiple recipients
        /// </summary>
        public void HawkSendMessage(HawkDeliveryMethod deliveryMethod, byte messageid, ArraySegment<byte> payload, IList<HawkConnection> connections)
        {
            HawkSendMessage(deliveryMethod, messageid, payload, connections, true);
        }

        /// <summary>
        /// Serializes the base message once and sends the same bytes to each remote connection,
        /// skipping null entries. The local player gets the raw payload through OnReadMessage after
        /// all remote sends, with me as the sender.
        /// </summary>
        public void HawkSendMessage(HawkDeliveryMethod deliveryMethod, byte messageid, ArraySegment<byte> payload, IList<HawkConnection> connections, bool bQueuePacket = true)
        {
            baseMessageCache.messageid = messageid;
            baseMessageCache.payload = payload;

            ArraySegment<byte> baseBytes = baseMessageCache.SerializeNonAlloc();
            bool bMeReceiver = false;
            for (int i = 0; i < connections.Count; i++)
            {
                var connection = connections[i];
                if(connection == null)
                {
                    continue;
                }

                if (connection.Me == false)
                {
                    Send(deliveryMethod, connections[i], baseBytes.Array, baseBytes.Count, bQueuePacket);
                }
                else
                {
                    bMeReceiver = true;
                }
            }

            if (bMeReceiver)
            {
                OnReadMessage(me, messageid, payload);
            }
        }

        /// <summary>
        /// Implemented by the transport subclass; it receives one serialized message or one batch.
        /// </summary>
        protected abstract void DoSend(HawkDeliveryMethod deliveryMethod, HawkConnection receiver, byte[] data, int length);

        /// <summary>
        /// Drops everything while offline or disconnected. A message shorter than the batch
        /// buffer's maximum joins that connection's batch, and a full batch is sent first to make
        /// room. Larger messages, connections with no buffer and unbatched calls go straight to
        /// DoSend.
        /// </summary>
        protected void Send(HawkDeliveryMethod deliveryMethod, HawkConnection receiver, byte[] data, int length, bool bQueuePacket = true)
        {
            if (bOffline == true || IsConnected() == false)
            {
                return;
            }

            if (bQueuePacket)
            {
                if (queuedPackets[(byte)deliveryMethod].TryGetValue(receiver, out var packetData))
                {
                    bool bFitQueuedPackets = false;
                    // For example, with an unreliable buffer built for 1200 bytes, a 200-byte
                    // message is batched and a 1300-byte one goes straight out.
                    if (length < packetData.GetMaxMTU())
                    {
                        if (packetData.Append(data, length) == false)
                        {
                            // Failed to batch packet, sending the batched packet if exists and making room to try and batch packet again
                            SendQueuedMessage(deliveryMethod, receiver, packetData);
                            // The batch was just sent, so the retry starts from an empty buffer.
                            packetData.Clear();

                            if (packetData.Append(data, length))
                            {
                                bFitQueuedPackets = true;
                            }
                            else
                            {
                                Debug.LogError("This shouldn't happen, trying to fit a packet into a batched packet failed when it is empty? - Going to send it normally");
                            }
                        }
                        else
                        {
                            bFitQueuedPackets = true;
                        }
                    }

                    if (bFitQueuedPackets)
                    {
                        if (deliveryMethod == HawkDeliveryMethod.Reliable)
                        {
                            reliablePacketsTotalBatched++;
                        }
                        else
                        {
                            unreliablePacketsTotalBatched++;
                        }
                        return;
                    }
                }
            }

            // Only direct sends count toward sendBytes. Batched messages are counted as batched,
            // and their batch counts as sent when SendQueuedMessage flushes it.
            DoSend(deliveryMethod, receiver, data, length);

            if (deliveryMethod == HawkDeliveryMethod.Reliable)
            {
                reliablePacketsSentTotal++;
            }
            else
            {
                unreliablePacketsSentTotal++;
            }

            sendBytes += (ulong)length;
        }

        /// <summary>
        /// NetworkObject Public Methods
        /// </summary>
        /// <param name="networkObject"></param>
        public void NetworkObjectInitialized(HawkNetworkObject networkObject)
        {
            // Makes the object findable by id and then replays the host's reliable messages that
            // arrived before it existed. A duplicate id makes the map's Add throw; the catch logs
            // it with the object's name, and no replay happens.
            try
            {
                var id = networkObject.GetNetworkID();

                networkObjects.Add(networkObject);
                networkObjectsMap.Add(id, networkObject);

                // The list is walked backwards so that RemoveAt does not shift entries still to be
                // checked.
                for (int i = pendReliableNetworkObjectMessages.Count - 1; i >= 0; i--)
                {
                    var packet = pendReliableNetworkObjectMessages[i];
                    if (packet.networkid == id)
                    {
                        networkObject.ReceivePacket(host, packet);
                        pendReliableNetworkObjectMessages.RemoveAt(i);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError(networkObject.GetNetworkBehaviour().gameObject.name + "   " + e.ToString());
            }
        }

        /// <summary>
        /// A behaviour without a network object is queued for its scene's registration. An
        /// initialized one whose id the host already destroyed is released or destroyed at once.
        /// </summary>
        public void Assign(HawkNetworkBehaviour networkBehaviour)
        {
            if (!networkBehaviour.IsInitialized())
            {
                RegisterNetworkBehaviour(networkBehaviour);
            }
            else
            {
                var networkid = networkBehaviour.networkObject.GetNetworkID();

                int findIndex = pendDestroyedSpawnedPrefabs.IndexOf(networkid);

                if (findIndex >= 0)
                {
                    if(Addressables.ReleaseInstance(networkBehaviour.gameObject) == false)
                    {
                        Destroy(networkBehaviour.gameObject);
                    }

                    pendDestroyedSpawnedPrefabs.RemoveAt(findIndex);
                    return;
                }
            }
        }

        /// <summary>
        /// Retires a behaviour. It leaves the id map at once, leaves the object list a couple of
        /// items per frame, and its Release runs in the next Update. It is also dropped from the
        /// spawned list, its scene list or the pending list, depending on where it is tracked.
        /// </summary>
        public void Unassign(HawkNetworkBehaviour networkBehaviour)
        {
            // Behaviour is initialized, add to remove network objects
            if (networkBehaviour.IsInitialized())
            {
                var networkObject = networkBehaviour.networkObject;

                if(networkObject != null)
                {
                    pendRemoveNetworkObjects.Add(networkObject);
                    networkObjectsMap.Remove(networkObject.GetNetworkID());
                    releaseNetworkBehaviours.Add(networkBehaviour);
                }

                if(networkBehaviour.IsSpawnedObject())
                {
                    spawnedNetworkBehaviours.RemoveSwapBack(networkBehaviour);
                    return;
                }
                else if (networkBehaviour.IsSceneObject())
                {
                    var sceneHash = networkBehaviour.GetOriginalSceneHashCode();
                    if (sceneNetworkBehaviours.TryGetValue(sceneHash, out var networkBehaviours))
                    {
                        networkBehaviours.RemoveSwapBack(networkBehaviour);
                        if (networkBehaviours.Count == 0)
                        {
                            // An empty scene list is dropped, so OnSetupPlayer sends nothing for
                            // that scene.
                            sceneNetworkBehaviours.Remove(sceneHash);
                        }
                    }
                }
            }
            else
            {
                pendNetworkBehaviours.RemoveSwapBack(networkBehaviour);
            }
        }

        /// <summary>
        /// Queues the behaviour under its scene's hash, sharing the list of earlier ones from that
        /// scene. Nothing is queued while that scene already has a registration pass running.
        /// </summary>
        void RegisterNetworkBehaviour(HawkNetworkBehaviour networkBehaviour)
        {
            Scene networkBehavioursScene = networkBehaviour.gameObject.scene;
            int hashCode = networkBehavioursScene.path.GetStableHashCode();

            if (!IsAlreadyingRegisteringSceneBehaviours(hashCode))
            {
                List<HawkNetworkBehaviour> sceneNetworkBehaviours = null;
                for (int i = 0; i < notRegisteredSceneNetworkBehaviours.Count; i++)
                {
                    if (notRegisteredSceneNetworkBehaviours[i].Key == hashCode)
                    {
                        sceneNetworkBehaviours = notRegisteredSceneNetworkBehaviours[i].Value;
                        break;
                    }
                }

                if (sceneNetworkBehaviours == null)
                {
                    List<HawkNetworkBehaviour> hawkNetworkBehaviours = new List<HawkNetworkBehaviour>();
                    hawkNetworkBehaviours.Add(networkBehaviour);
                    sceneNetworkBehaviours = hawkNetworkBehaviours;
                    notRegisteredSceneNetworkBehaviours.Add(new KeyValuePair<int, List<HawkNetworkBehaviour>>(hashCode, sceneNetworkBehaviours));
                }
                else
                {
                    sceneNetworkBehaviours.Add(networkBehaviour);
                }
            }
        }

        /// <summary>
        /// Queues a whole scene's behaviours under its hash, joining any list already waiting for
        /// it.
        /// </summary>
        private void RegisterNetworkBehaviours(Scene scene, List<HawkNetworkBehaviour> networkBehaviours)
        {
            int hashCode = scene.path.GetStableHashCode();
            
            if (!IsAlreadyingRegisteringSceneBehaviours(hashCode))
            {
                List<HawkNetworkBehaviour> sceneNetworkBehaviours = null;

                for (int i = 0; i < notRegisteredSceneNetworkBehaviours.Count; i++)
                {
                    if (notRegisteredSceneNetworkBehaviours[i].Key == hashCode)
                    {
                        sceneNetworkBehaviours = notRegisteredSceneNetworkBehaviours[i].Value;
                        break;
                    }
                }

                if (sceneNetworkBehaviours == null)
                {
                    // This copies the list, because the caller passes sceneLoadBehavioursAllCache,
                    // which the next scene load clears.
                    sceneNetworkBehaviours = new List<HawkNetworkBehaviour>(networkBehaviours);
                    notRegisteredSceneNetworkBehaviours.Add(new KeyValuePair<int, List<HawkNetworkBehaviour>>(hashCode, sceneNetworkBehaviours));
                }
                else
                {
                    sceneNetworkBehaviours.AddRange(networkBehaviours);
                }
            }
        }

        bool IsAlreadyingRegisteringSceneBehaviours(int sceneHashCode)
        {
            for (int i = 0; i < registeringSceneBehavioursInstances.Count; i++)
            {
                if (registeringSceneBehavioursInstances[i].Key == sceneHashCode)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stops DefaultInstance from creating a replacement and asks the backend to disconnect.
        /// </summary>
        protected virtual void OnDestroy()
        {
            m_ShuttingDown = true;
            Disconnect();

            if (sortNetworkBehavioursThread != null)
            {
                sortNetworkBehavioursThread = null; // Thread.Abort is unsupported on .NET; the worker is a background thread
            }
        }

        protected virtual void FixedUpdate()
        {

        }

        /// <summary>
        /// Runs only while connected. Common work comes first: batches, pending spawns and
        /// releases. Then either the server's authentication, timeout and timestep duties run, or
        /// the client's keepalive, scene-object destruction and scene-queue duties.
        /// </summary>
        protected virtual void Update()
        {
            if(IsConnected() == false)
            {
                return;
            }

            // Batches queued since the previous Update go out first. Messages queued later in this
            // Update wait for the next frame.
            UpdateSendQueuedPackets();
            UpdatePendSpawnedPrefabs();
            UpdateReleaseNetworkBehaviours();

            if (IsServer())
            {
                UpdateServerClientAuthenticationIssue();
                UpdateServerClientTimeout();
                UpdateServerTimestep();
            }
            else
            {
                UpdateClientAlive();
                UpdateClientDestroyedSceneObjects();
                UpdateClientSceneLoadingUnloading();
            }
        }

        /// <summary>
        /// Runs the Release calls deferred by Unassign, then empties the list.
        /// </summary>
        void UpdateReleaseNetworkBehaviours()
        {
            for(int i = 0; i < releaseNetworkBehaviours.Count; i++)
            {
                releaseNetworkBehaviours[i].Release();
            }
            releaseNetworkBehaviours.Clear();
        }

        /// <summary>
        /// Applies at most one queued host scene change per frame, and each waits at least 0.3
        /// seconds after it arrived. For example, a load received at 5.0 runs on the first frame at
        /// or after 5.3.
        /// </summary>
        void UpdateClientSceneLoadingUnloading()
        {
            if(clientPendScenes.Count == 0)
            {
                return;
            }

            HawkPendScene item = clientPendScenes[0];
            if(Time.time - item.time >= 0.3f)
            {
                if(item.bLoad)
                {
                    HawkSceneManager.LoadSceneAsync(item.sceneData);
                }
                else
                {
                    HawkSceneManager.UnloadSceneAsync(item.sceneData);
                }

                clientPendScenes.RemoveAt(0);
            }
        }

        /// <summary>
        /// Sends and empties every connection's non-empty batch for each delivery method.
        /// </summary>
        void UpdateSendQueuedPackets()
        {
            for (int i = 0; i < queuedPackets.Length; i++)
            {
                foreach (var pair in queuedPackets[i])
                {
                    var packetsData = pair.Value;
                    if (packetsData.ContainsData())
                    {
                        var arraySegment = packetsData.GetArraySegment();

                        SendQueuedMessage((HawkDeliveryMethod)i, pair.Key, packetsData);

                        packetsData.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the batch in a QueuedMessages message carrying its message count. It is sent
        /// unbatched so that it cannot land inside another batch.
        /// </summary>
        private void SendQueuedMessage(HawkDeliveryMethod deliveryMethod, HawkConnection connection, QueuePacketsData packetsData)
        {
            // Send a queued messages
            queuedMessagesCache_Send.count = packetsData.GetMessageCount();
            queuedMessagesCache_Send.data = packetsData.GetArraySegment();

            var queuedMessageBytes = queuedMessagesCache_Send.SerializeNonAlloc();
            baseMessageCache.messageid = (byte)HawkMessageType.QueuedMessages;
            baseMessageCache.payload = queuedMessageBytes;

            var baseBytes = baseMessageCache.SerializeNonAlloc();

            // Send message without queueing
            Send(deliveryMethod, connection, baseBytes.Array, baseBytes.Count, false);
        }

        /// <summary>
        /// Seconds of silence after which the server kicks a remote connection. Any message,
        /// including a keepalive, resets the clock.
        /// </summary>
        const float ClientTimeout = 30;
        void UpdateServerClientTimeout()
        {
            if (!IsServer())
            {
                return;
            }

            float time = Time.time;
            for (int i = connections.Count - 1; i >= 0; i--)
            {
                var connection = connections[i];
                var offlineDiff = time - connection.LastMessageTime;
                if (!connection.Me && offlineDiff >= ClientTimeout)
                {
                    DisconnectPlayer(connection);
                }
            }
        }

        /// <summary>
        /// Once per second, re-issues the challenge to every connection not yet authenticated,
        /// except those put off for arriving while not joinable.
        /// </summary>
        void UpdateServerClientAuthenticationIssue()
        {
            if (!IsServer())
            {
                return;
            }

            if (Time.time - authCheckTime >= 1.0f)
            {
                authCheckTime = Time.time;
                for (int i = connections.Count - 1; i >= 0; i--)
                {
                    var connection = connections[i];
                    if (!connection.Authenticated && !notJoinableConnections.Contains(connection))
                    {
                        ServerSendAuthenticationCheck(connection);
                    }
                }
            }
        }

        /// <summary>
        /// Broadcasts the timestep to players about once per second. The time field is shared with
        /// UpdateClientAlive, but a given role only ever runs one of the two.
        /// </summary>
        void UpdateServerTimestep()
        {
            if (!IsServer() || timeManager == null)
            {
                return;
            }

            if (Time.time - time >= 1.0f)
            {
                time = Time.time;
                timestepCache.timestep = GetTimestep();

                var timestepBytes = timestepCache.SerializeNonAlloc();
                HawkSendMessageOthers(HawkDeliveryMethod.Unreliable, (byte)HawkMessageType.Timestep, timestepBytes);
            }
        }

        /// <summary>
        /// Once per second, sends an unreliable keepalive to the host and a ping.
        /// </summary>
        void UpdateClientAlive()
        {
            if (IsServer())
            {
                return;
            }

            var currentTime = Time.time;
            if (currentTime - time >= 1f)
            {
                time = currentTime;
                HawkSendMessageServer(HawkDeliveryMethod.Unreliable, (byte)HawkMessageType.Ping, default);
                Ping();
            }
        }

        /// <summary>
        /// Collects the scene hashes to drop after the loop, since the dictionary cannot change
        /// while foreach walks it.
        /// </summary>
        List<int> destoryCache = new List<int>();
        /// <summary>
        /// Client side: destroys local scene objects whose codes the host reported as destroyed. It
        /// waits until the session is flushed and no scene registration is queued.
        /// </summary>
        void UpdateClientDestroyedSceneObjects()
        {
            if (!HasFlushed() || IsServer() || destroyedSceneObjectsUniqueSceneCode.Count == 0 || notRegisteredSceneNetworkBehaviours.Count != 0)
            {
                return;
            }

            destoryCache.Clear();
            foreach (var pair in destroyedSceneObjectsUniqueSceneCode)
            {
                if (sceneNetworkBehaviours.TryGetValue(pair.Key, out var sceneBehaviours))
                {
                    // Remove objects
                    if (0 < pair.Value.RemoveAll(x => 
                    {
                        // Matches by unique scene code within the scene's registered list. A
                        // matched entry leaves the list whether or not its object still exists.
                        int findIndex = sceneBehaviours.FindIndex(behaviour => behaviour.GetUniqueSceneCode() == x);
                        if (findIndex >= 0)
                        {
                            var behaviour = sceneBehaviours[findIndex];
                            sceneBehaviours.RemoveAt(findIndex);
                            if (behaviour)
                            {
                                if (Addressables.ReleaseInstance(behaviour.gameObject) == false)
                                {
                                    Destroy(behaviour.gameObject);
                                }
                                return true;
                            }
                        }
                        return false;
                    }))
                    {
                        // A scene whose pass destroyed at least one object has its whole entry
                        // dropped after the loop.
                        destoryCache.Add(pair.Key);
                    }
                }
            }

            for (int i = 0; i < destoryCache.Count; i++)
            {
                destroyedSceneObjectsUniqueSceneCode.Remove(destoryCache[i]);
            }
        }

        /// <summary>
        /// Spawns in the order the host sent them (the order it made them in), so that the buffered
        /// RPCs an object gets as it is made find the objects made before it (a vehicle's riders).
        /// Spawns for another scene hash stay queued until that scene is current, and spawns
        /// awaiting another object wait until it exists.
        /// </summary>
        void UpdatePendSpawnedPrefabs()
        {
            // Nothing spawns until the session has flushed.
            if (!HasFlushed() || pendPrefabs.Count <= 0)
            {
                return;
            }

            for (int i = 0; i < pendPrefabs.Count; i++)
            {
                var data = pendPrefabs[i];
                if (data.sceneHash == currentSceneHash)
                {
                    if(data.bAwaitForNetworkid)
                    {
                        if(!FindNetworkBehaviour(data.awaitForNetworkid))
                        {
                            continue;
                        }
                    }

                    SpawnNetworkPrefabMessage(data);
                    // The index is stepped back so that the entry moved into this slot by RemoveAt
                    // is not skipped.
                    pendPrefabs.RemoveAt(i--);
                }
            }
        }

        /// <summary>
        /// Removes up to two retired objects from networkObjects per frame, taking them from the
        /// end of the pending list.
        /// </summary>
        IEnumerator UpdatePerformanceRemoveNetworkObjects()
        {
            while (true)
            {
                for (int i = 0; pendRemoveNetworkObjects.Count > 0 && i < 2; i++)
                {
                    var networkObject = pendRemoveNetworkObjects[pendRemoveNetworkObjects.Count - 1];
                    pendRemoveNetworkObjects.RemoveAt(pendRemoveNetworkObjects.Count - 1);

                    networkObjects.RemoveSwapBack(networkObject);
                }

                yield return null;
            }
        }

        WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();
        /// <summary>
        /// At the end of each frame, once flushed, it hands the most recently queued scene list to
        /// the worker thread under a new pass id. The completion callback starts registration only
        /// if that pass is still listed, so a scene unloaded in the meantime is skipped.
        /// </summary>
        IEnumerator RegisterNetworkBehavioursBatch()
        {
            while (true)
            {
                yield return endOfFrame;
                if (HasFlushed() && notRegisteredSceneNetworkBehaviours.Count != 0)
                {
                    var instanceid = registerInstanceid++;
                    var networkBehaviour = notRegisteredSceneNetworkBehaviours[notRegisteredSceneNetworkBehaviours.Count - 1];
                    notRegisteredSceneNetworkBehaviours.RemoveAt(notRegisteredSceneNetworkBehaviours.Count - 1);
                    registeringSceneBehavioursInstances.Add(new KeyValuePair<int, int>(networkBehaviour.Key, instanceid));

                    ThreadSortNetworkBehavioursData threadData = new ThreadSortNetworkBehavioursData();
                    threadData.networkBehaviours = networkBehaviour.Value;
                    threadData.sceneHashCode = networkBehaviour.Key;
                    threadData.instanceid = instanceid;
                    threadData.onComplete += delegate (ThreadSortNetworkBehavioursData tData)
                    {
                        if(registeringSceneBehavioursInstances.FindIndex(x => x.Value == tData.instanceid) == -1)
                        {
                            return;
                        }

                        StartCoroutine(RegisterSceneNetworkBehavioursBatch(threadData.networkBehaviours, threadData.sceneHashCode, threadData.instanceid));
                    };

                    // Pulse wakes the worker if it is waiting on this monitor.
                    lock (threadSortNetworkBehavioursLock)
                    {
                        threadSortDatas.Add(threadData);
                        Monitor.Pulse(threadSortNetworkBehavioursLock);
                    }
                }
            }
        }

        /// <summary>
        /// Worker loop. It waits while there is no work, moves the jobs into a local list so the
        /// lock is held briefly, and runs them outside the lock. Exceptions are logged through
        /// MainThreadManager instead of ending the thread.
        /// </summary>
        void RunSortNetworkBehavioursBatch()
        {
            List<ThreadSortNetworkBehavioursData> copyThreadData = new List<ThreadSortNetworkBehavioursData>();
            while (true)
            {
                try
                {
                    lock (threadSortNetworkBehavioursLock)
                    {
                        if (threadSortDatas.Count == 0)
                        {
                            Monitor.Wait(threadSortNetworkBehavioursLock);
                        }

                        copyThreadData.AddRange(threadSortDatas);
                        threadSortDatas.Clear();
                    }

                    foreach (var threadData in copyThreadData)
                    {
                        threadData.Run();
                    }

                    copyThreadData.Clear();
                }
                catch (Exception e)
                {
                    MainThreadManager.Run(delegate
                    {
                        Debug.LogError(e.ToString());
                    }, UpdateMode.FixedUpdate, false);
                }
            }
        }

        /// <summary>
        /// Registers one scene's behaviours, one per frame. It starts two frames after being called
        /// and waits until the session is flushed and any process component allows it. Codes run
        /// from 1 in list order: the server creates network objects, and a client pairs each
        /// behaviour with a waiting host id or parks it. At the end the list is recorded for the
        /// scene, and the server announces the ids.
        /// </summary>
        IEnumerator RegisterSceneNetworkBehavioursBatch(List<HawkNetworkBehaviour> networkBehaviours, int sceneHashCode, int? threadInstanceid, HawkProcessSceneNetworkBehaviours process = null)
        {
            yield return null;
            yield return null; // Give scene one more frame before start registering

            while (HasFlushed() == false || (process && process.IsAllowedToRegisterNetworkBehaviours() == false))
            {
                yield return null;
            }

            if (threadInstanceid != null)
            {
                // A missing pass id means the scene was unloaded, or reset by a Single load, while
                // this pass waited.
                int findIndex = registeringSceneBehavioursInstances.FindIndex(x => x.Value == threadInstanceid.Value);
                if (findIndex == -1)
                {
                    yield break;
                }
            }

            // The third behaviour in the list gets code 3 on both sides. Host and client pair
            // objects by these codes, so both must walk lists in the same order.
            int sceneCode = 1;
            for (int i = 0; i < networkBehaviours.Count; i++)
            {
                var networkBehaviour = networkBehaviours[i];
                int unqiueSceneCode = sceneCode++;
                networkBehaviour.InitializeSceneObject(unqiueSceneCode, sceneHashCode);

                if (IsServer())
                {
                    var networkObject = new HawkNetworkObject(this, networkBehaviour);
                    if (networkObject != null)
                    {
                        // A behaviour destroyed before registration still consumes its code and
                        // id. It is torn down at once through networkObject.Destroy, with
                        // OnNetworkObjectDestroyed attached.
                        if (networkBehaviour)
                        {
                            networkBehaviour.Initialize(networkObject);
                            networkObject.onDestroy.AddCallback(delegate (HawkNetworkObject x)
                            {
                                OnNetworkObjectDestroyed(x);
                            });
                        }
                        else
                        {
                            networkObject.onDestroy.AddCallback(delegate (HawkNetworkObject x)
                            {
                                OnNetworkObjectDestroyed(x);
                            });
                            networkBehaviour.networkObject = networkObject;
                            networkObject.Initialize(networkBehaviour);
                            networkObject.Destroy();
                        }
                    }
                }
                else
                {
                    // Looks for a host id that arrived earlier for this scene and code.
                    int find = pendNetworkObjects.FindIndex(x => x.GetUniqueSceneCode() == unqiueSceneCode && networkBehaviour.GetOriginalSceneHashCode() == x.GetOriginalSceneHashCode());
                    if(find >= 0)
                    {
                        var pendingObject = pendNetworkObjects[find];
                        pendNetworkObjects.RemoveAt(find);
                        try
                        {
                            networkBehaviour.Initialize(pendingObject);
                        }
                        catch(Exception e)
                        {
                            Debug.LogError(e.ToString());
                        }
                    }
                    else
                    {
                        pendNetworkBehaviours.Add(networkBehaviour);
                    }
                }

                // One behaviour per frame. A disconnect stops the pass without recording the
                // scene.
                yield return null;
                if (IsConnected() == false)
                {
                    yield break;
                }
            }

            // Done finished registering scene network objects
            try
            {
                // The scene's list is recorded only if this pass's entry was still present, so a
                // pass for an unloaded scene is not recorded.
                if (threadInstanceid != null)
                {
                    if (0 < registeringSceneBehavioursInstances.RemoveAll(x => x.Value == threadInstanceid.Value))
                    {
                        sceneNetworkBehaviours[sceneHashCode] = networkBehaviours;
                    }
                }
                else
                {
                    if (0 < registeringSceneBehavioursInstances.RemoveAll(x => x.Key == sceneHashCode))
                    {
                        sceneNetworkBehaviours[sceneHashCode] = networkBehaviours;
                    }
                }
            }
            catch (Exception e)
            {
                if (networkBehaviours.Count > 0)
                {
                    Debug.LogError(e.ToString() + "Contains: " + networkBehaviours[0].gameObject + " Count: " + networkBehaviours.Count);
                }
            }
            finally
            {
                // The time is stamped even after an error, so IsAllowedToUnloadScene stops holding
                // the scene back.
                timeSinceRegistered[sceneHashCode] = Time.time;
            }

            // The server sends the finished scene's ids to every other player; players who join
            // later get them from OnSetupPlayer.
            if(IsServer())
            {
                var list = networkBehaviours;

                GetSceneObjectsMessage(ref sceneObjectsMessageCache, sceneHashCode, list);

                var messageBytes = sceneObjectsMessageCache.SerializeNonAlloc();
                HawkSendMessageOthers(HawkDeliveryMethod.Reliable, (byte)HawkMessageType.SceneObjects, messageBytes);
            }
        }

        /// <summary>
        /// Records a destroyed scene object's code under its scene hash, creating the scene's list
        /// on first use. Players who join later receive these codes.
        /// </summary>
        void OnNetworkObjectDestroyed(HawkNetworkObject networkObject)
        {
            if(destroyedSceneObjectsUniqueSceneCode.TryGetValue(networkObject.GetOriginalSceneHashCode(), out var list))
            {
                list.Add(networkObject.GetUniqueSceneCode());
            }
            else
            {
                var newList = new List<int>();
                newList.Add(networkObject.GetUniqueSceneCode());
                destroyedSceneObjectsUniqueSceneCode.Add(networkObject.GetOriginalSceneHashCode(), newList);
            }
        }

        /// <summary>
        /// Lists go back to the pool cleared. Callers must not keep a reference after returning
        /// one.
        /// </summary>
        void ReturnInstantiateCache(List<HawkNetworkBehaviour> buffer)
        {
            buffer.Clear();
            instantiateCacheBuffer.Enqueue(buffer);
        }

        /// <summary>
        /// Reuses a pooled list when one is available, and otherwise creates one with capacity 10.
        /// </summary>
        List<HawkNetworkBehaviour> RentInstantiateCache()
        {
            if (instantiateCacheBuffer.Count > 0)
            {
                return instantiateCacheBuffer.Dequeue();
            }
            return new List<HawkNetworkBehaviour>(10);
        }

        /// <summary>
        /// Fills the reused message with parallel lists of network ids and scene codes for one
        /// scene. Behaviours without a network object are left out of both lists, so the lists stay
        /// aligned. With bCheckForNulls, behaviours Unity has destroyed are skipped as well.
        /// </summary>
        void GetSceneObjectsMessage(ref HawkSceneObjectsMessage message, int sceneHashCode, List<HawkNetworkBehaviour> networkBehaviours, bool bCheckForNulls = false) 
        {
            message.sceneHash = sceneHashCode;
            message.networkids.Clear();
            message.unqiueSceneCodes.Clear();

            if(bCheckForNulls)
            {
                for (int i = 0; i < networkBehaviours.Count; i++)
                {
                    if(networkBehaviours[i])
                    {
                        var networkObject = networkBehaviours[i].networkObject;
                        if (networkObject != null)
                        {
                            message.networkids.Add(networkObject.GetNetworkID());
                            message.unqiueSceneCodes.Add(networkObject.GetUniqueSceneCode());
                        }
                    }
                }
            }
            else
            {
                for (int i = 0; i < networkBehaviours.Count; i++)
                {
                    var networkObject = networkBehaviours[i].networkObject;
                    if (networkObject != null)
                    {
                        message.networkids.Add(networkObject.GetNetworkID());
                        message.unqiueSceneCodes.Add(networkObject.GetUniqueSceneCode());
                    }
                }
            }
        }

        public void AddDisableFlush(object handle)
        {
            // Handles are kept in a list, so a handle added twice needs two removals before the
            // session can count as flushed.
            disableFlushHandles.Add(handle);
        }

        public void RemoveDisableFlush(object handle)
        {
            disableFlushHandles.Remove(handle);
        }

        public void RegisterPrefabs(IList<AssetReference> networkBehaviourAssets)
        {
            for (int i = 0; i < networkBehaviourAssets.Count; i++)
            {
                var networkBehaviour = networkBehaviourAssets[i];
                RegisterPrefab(networkBehaviour);
            }
        }

        public void UnregisterPrefabs(IList<AssetReference> networkBehaviourAssets)
        {
            for (int i = 0; i < networkBehaviourAssets.Count; i++)
            {
                var networkBehaviour = networkBehaviourAssets[i];

                UnregisterPrefab(networkBehaviour);
            }
        }

        /// <summary>
        /// Guid.Parse throws on a GUID that is not well formed, and Add throws if the GUID is
        /// already registered. An empty GUID is logged and skipped.
        /// </summary>
        public void RegisterPrefab(AssetReference networkBehaviourAsset)
        {
            var guid = Guid.Parse(networkBehaviourAsset.AssetGUID);
            if (guid != Guid.Empty)
            {
                registeredNetworkBehavioursDic.Add(guid, networkBehaviourAsset);
            }
            else
            {
                Debug.LogError("Error registering prefab, the prefab doesn't have a valid assetid " + networkBehaviourAsset.SubObjectName);
            }
        }

        public void RegisterPrefab(HawkNetworkBehaviour networkBehaviour)
        {
            // A prefab whose asset id fails to parse yields Guid.Empty and is rejected below.
            var guid = networkBehaviour.GetAssetId();
            if(guid != Guid.Empty)
            {
                registeredNetworkBehavioursDicRaw.Add(guid, networkBehaviour);
            }
            else
            {
                Debug.LogError("Error registering prefab, the prefab doesn't have a valid assetid " + networkBehaviour.gameObject.name);
            }
        }

        public void UnregisterPrefab(HawkNetworkBehaviour networkBehaviour)
        {
            var guid = networkBehaviour.GetAssetId();
            registeredNetworkBehavioursDicRaw.Remove(guid);
        }

        public void UnregisterPrefab(AssetReference networkBehaviourAsset)
        {
            var guid = Guid.Parse(networkBehaviourAsset.AssetGUID);
            registeredNetworkBehavioursDic.Remove(guid);
        }

        public void LogErrorAllPendingObjects()
        {
            foreach(var behaviour in pendNetworkBehaviours)
            {
                if(behaviour)
                {
                    Debug.LogError("Pending object: " + behaviour.gameObject.name);
                }
                else
                {
                    Debug.LogError("Pending object: Null");
                }
            }
        }

        public void SetAutoSceneSwitching(bool bAutoSceneSwitching)
        {
            this.bAutoSceneSwitching = bAutoSceneSwitching;
        }

        #region Public Read Only Access
        public bool HasFlushed()
        {
            // True only after a successful Flush and while no handle disables flushing.
            return bNetworkFlush && disableFlushHandles.Count == 0;
        }

        public bool HasFinishedRegisteringNetworkObjects()
        {
            // True when no scene is queued for registration and no registration pass is running.
            return notRegisteredSceneNetworkBehaviours.Count == 0 && registeringSceneBehavioursInstances.Count == 0;
        }

        public bool IsServerLoadingScenes()
        {
            return bIsServerLoadingScenes;
        }

        public int GetPendingSpawnableObjectsCount()
        {
            return pendPrefabs.Count;
        }

        public ulong GetTimestep()
        {
            return timeManager.Timestep;
        }

        public uint GetPing()
        {
            return ping;
        }

        public bool HasPlayersConnected()
        {
            // On the server, true once anyone besides the local connection is present. On a
            // client, always true.
            return connections.Count > 1 || !IsServer();
        }

        public HawkServerInformationMessage GetServerInformation()
        {
            return serverInformation;
        }

        public int GetCurrentPlayerCount()
        {
            // Counts every connection, including the local one and any not yet accepted.
            return connections.Count;
        }

		// To prevent garbage allocation make sure expression is static in Lambda expressions
		// static (c) => true
		public void IteratePlayers(Action<HawkConnection> expression)
		{
            // The live players list is enumerated, so the expression must not add or remove
            // players.
            foreach (var player in players)
            {
                expression(player);
            }
		}

        // To prevent garbage allocation make sure expression is static in Lambda expressions
        // static (c) => true
        public void IterateNetworkObjects(Action<HawkNetworkObject> expression)
		{
            foreach (var networkObject in networkObjects)
            {
                expression(networkObject);
            }
		}

        // Join or Lobby
        public void SetJoinable(object handle, bool bJoinable)
        {
            // Offline sessions ignore joinable requests.
            if (IsOffline())
            {
                return;
            }

            // For example, if handles A and B both lock, the session becomes not joinable when A
            // locks. It becomes joinable again only after both have unlocked.
            if (bJoinable)
            {
                joinableLockHandles.Remove(handle);
                if (joinableLockHandles.Count > 0)
                {
                    return;
                }
            }
            else
            {
                joinableLockHandles.Add(handle);
                if (joinableLockHandles.Count > 1)
                {
                    return;
                }
            }

            if (this.bJoinable != bJoinable)
            {
                SetJoinableForced(bJoinable);
            }
        }

        /// <summary>
        /// Skips the lock bookkeeping. It always notifies OnJoinableChanged, even if the value is
        /// unchanged.
        /// </summary>
        private void SetJoinableForced(bool bJoinable)
        {
            this.bJoinable = bJoinable;
            OnJoinableChanged(bJoinable);
        }

        protected virtual void OnJoinableChanged(bool bJoinable)
        {

        }

        public virtual HawkConnection CreateFakeConnection()
        {
            return new HawkConnection();
        }

        /// <summary>
        /// These getters return the live internal lists, not copies.
        /// </summary>
        public List<HawkConnection> GetPlayers()
        {
            return players;
        }

        public List<HawkNetworkObject> GetNetworkObjects()
        {
            return networkObjects;
        }

        public List<HawkNetworkObject> GetPendNetworkObjects()
        {
            return pendNetworkObjects;
        }

        public List<HawkNetworkBehaviour> GetPendNetworkBehaviours()
        {
            return pendNetworkBehaviours;
        }

        public HawkConnection GetConnection(int id)
        {
            // Returns null when no connection has this id.
            return connections.Find(x => x.Id == id);
        }

        public T GetConnection<T>(Predicate<T> predicate) where T : HawkConnection
        {
            // Returns the first connection of type T that matches the predicate, or null.
            for(int i = 0; i < connections.Count; i++)
            {
                if (connections[i] is T t && predicate(t))
                {
                    return t;
                }
            }

            return null;
        }

        public void SetAuthenticator(IHawkAuthenticator authenticator)
        {
            this.authenticator = authenticator;
        }

        public List<HawkNetworkBehaviour> GetSpawnedNetworkBehaviours()
        {
            return spawnedNetworkBehaviours;
        }

        public void SetServerVersion(string serverVersion)
        {
            SetServerData("lobbyversion", serverVersion);
        }

        public void SetServerName(string serverName)
        {
            SetServerData("lobbyname", serverName);
        }

        public HawkNetworkObject FindNetworkObject(uint networkid)
        {
            HawkNetworkObject networkObject = null;
            networkObjectsMap.TryGetValue(networkid, out networkObject);
            return networkObject;
        }

        public T FindNetworkBehaviour<T>(uint networkid) where T : HawkNetworkBehaviour
        {
            var networkObject = FindNetworkObject(networkid);
            if(networkObject != null)
            {
                // Returns null when the behaviour is not of type T.
                return networkObject.GetNetworkBehaviour() as T;
            }

            return null;
        }

        public HawkNetworkBehaviour FindNetworkBehaviour(uint networkid)
        {
            return FindNetworkBehaviour<HawkNetworkBehaviour>(networkid);
        }

        /// <summary>
        /// This base class reports a running server only while offline; a transport subclass
        /// overrides it.
        /// </summary>
        public virtual bool IsServer()
        {
            return bOffline;
        }

        public virtual bool IsConnected()
        {
            return bOffline;
        }

        public bool IsOffline()
        {
            return bOffline;
        }

        public HawkConnection GetMe()
        {
            return me;
        }

        public HawkConnection GetHost()
        {
            return host;
        }

        public ulong GetTotalSendBytes()
        {
            return sendBytes;
        }

        public ulong GetTotalRecievedBytes()
        {
            return recievesBytes;
        }

        public ulong GetTotalPacketsSent()
        {
            return unreliablePacketsSentTotal + reliablePacketsSentTotal;
        }

        public ulong GetTotalUnreliablePacketsSent()
        {
            return unreliablePacketsSentTotal;
        }

        public ulong GetTotalReliablePacketsSent()
        {
            return reliablePacketsSentTotal;
        }

        public ulong GetTotalPacketsBatched()
        {
            return (unreliablePacketsTotalBatched + reliablePacketsTotalBatched);
        }

        public ulong GetTotalUnreliablePacketsBatched()
        {
            return unreliablePacketsTotalBatched;
        }

        public ulong GetTotalReliablePacketsBatched()
        {
            return reliablePacketsTotalBatched;
        }

        public AssetReference GetNetworkAssetReference(Guid prefabAssetid)
        {
            AssetReference reference = null;
            registeredNetworkBehavioursDic.TryGetValue(prefabAssetid, out reference);
            return reference;
        }

        public object GetNetworkPrefab(Guid prefabAssetid)
        {
            var reference = (object)GetNetworkAssetReference(prefabAssetid);
            if (reference == null)
            {
                if(registeredNetworkBehavioursDicRaw.TryGetValue(prefabAssetid, out var networkBehaviour))
                {
                    reference = networkBehaviour;
                }
            }
            return reference;
        }
        #endregion

        #region Server Type Changers
        public virtual void SetPublicType(HawkPublicType publicType)
		{
            this.publicType = publicType;

            Debug.Log("PublicType changed: " + publicType);
		}
        #endregion

        #region Main Thread Checks
        public bool IsJoinable()
        {
            // The server compares against its own limit, and a client against the maxPlayers the
            // host last sent.
            var maxPlayers = IsServer() ? GetMaxPlayerCount() : serverInformation.maxPlayers;

            // Allows Offline Games to be accepted
            return (bJoinable && GetCurrentPlayerCount() <= maxPlayers) || IsOffline();
        }

        public bool IsAwaitingPlayersToBeAccepted()
        {
            // True while any connection has not yet been accepted as a player.
            for(int i = 0; i < connections.Count; i++)
            {
                var connection = connections[i];
                if(!players.Contains(connection))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Backend Methods
        public abstract void HostServer(int maxPlayers);
        public abstract void JoinServer();
        public abstract void Disconnect();

        public abstract string GetMyPlayerName();
        public abstract int GetMaxPlayerCount();

        public abstract void RequestLobbies(params string[] filters);
        public abstract void EnableServerFilter(string filter);
        public abstract void DisableServerFilter(string filter);
        public abstract void ClearServerFilters();
        public abstract void SetServerData(string key, string data);

        public abstract bool IsOnlineAvaliable();
        #endregion
    }
}
