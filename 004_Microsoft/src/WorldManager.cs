/*
 * Streams a square grid of additive, addressable chunk scenes around the players, loads extra and
 * special scenes, and sets gravity for the world. Awake builds a flat table of scene data for the
 * grid, unless the load key is empty, and reads the view distance. Update then loads each chunk
 * within half the view distance of any player and unloads loaded chunks outside a 10% wider box
 * around every player; in play mode only the server does this. LoadChunk and UnloadChunk move
 * chunks between the available and loaded sets and fire the server callbacks. The scene manager's
 * load and unload notifications fire the scene callbacks. Unloading a scene on the server also
 * destroys the non-scene network objects spawned in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

// Invoked when:
//      - Loading scene in editor
//      - Entering play mode
[ExecuteInEditMode, ExecuteAlways]
[DefaultExecutionOrder(-100)] // To get dependencies cached appropriately
[UnitySingleton(UnitySingletonAttribute.Type.Default, destoryDuplicates: true)]
[RequireComponent(typeof(WorldManagerSleep))]
public class WorldManager : UnitySingleton<WorldManager>
{
	/// <summary>
	/// SetViewDistance clamps every requested distance into this range, the saved option included.
	/// </summary>
	public const int MinViewDistance = 3;
	public const int MaxViewDistance = 5;
	/// <summary>
	/// Width of a chunk in world units along x and z; the converters below divide or multiply by
	/// it.
	/// </summary>
	public const uint ChunkSize = 100;
	/// <summary>
	/// Seconds between Update passes in a player build; in the editor this throttle is bypassed.
	/// </summary>
	public const float UpdateInterval = 0.2f;
	const float EditorDestoryDistance = 5;

	// Invoked when the load/unload callback gets called
	public Action<Vector2Int> onSceneChunkLoaded;
	public Action<Vector2Int> onSceneChunkUnloaded;
	/// <summary>
	/// The server events fire from LoadChunk and UnloadChunk as soon as a scene request is made.
	/// The scene events above fire later, from the scene manager's notifications.
	/// </summary>
	public Action<Vector2Int> onServerChunkLoaded;
	public Action<Vector2Int> onServerChunkUnloaded;
	/// <summary>
	/// Raised for each player character whose world dynamic object reports a chunk change; the
	/// subscription is made on the server in OnAssignedPlayerCharacter.
	/// </summary>
	public Action<WorldDynamicObject> onPlayerChangedChunk;
	
	/// <summary>
	/// Names loaded once by the first Update pass; IsSceneAnExtraScene also matches loaded scene
	/// paths against them by substring.
	/// </summary>
	[SerializeField] private string[] extraScenes = null;
	/// <summary>
	/// Exact raw paths that LoadSpecialScene accepts; anything else is rejected with an error.
	/// </summary>
	[SerializeField] private string[] specialScenes = null;

	private HawkNetworkManager networkManager = null;

	#region Changeable in editor
        [SerializeField, HawkReadOnly] private string loadKey = "Master";
        /// <summary>
        /// Half the grid width in chunks: with 10, valid chunks run from -10 to 9 on each axis, 400
        /// in all.
        /// </summary>
        [SerializeField] private uint worldSizeExtent = 10;
        [SerializeField] private Vector3 gravity = Physics.gravity;
        [SerializeField] private string directoryPath = "Game/Addressables/Scenes/WobblyIsland/";
        [SerializeField] private bool bEditorAutoUnloadChunks = true;
        [SerializeField] private bool bEditorAutoLoadChunks = true;
        [SerializeField] private bool bEditorUseMeshCombineInChunks = true;
        #endregion Changeable in editor
	/// <summary>
	/// Every valid chunk starts here. LoadChunk moves a chunk to chunksLoaded and UnloadChunk moves
	/// it back, each only when the scene request succeeds.
	/// </summary>
	HashSet<Vector2Int> chunksAvaliable = new HashSet<Vector2Int>();
	HashSet<Vector2Int> chunksLoaded = new HashSet<Vector2Int>();
	List<LoadUnloadSceneData> loadedExtraScenes = new List<LoadUnloadSceneData>();
	List<LoadUnloadSceneData> loadedSpecialScenes = new List<LoadUnloadSceneData>();
	/// <summary>
	/// Flat table of chunk scene data, indexed by x * axisCount + y after both coordinates are
	/// shifted by worldSizeExtent; see GetChunkSceneName.
	/// </summary>
	LoadUnloadSceneData[] allChunkScenes;

	/// <summary>
	/// Half-widths in world units set by SetViewDistance: the load box and the slightly larger
	/// unload box around each player.
	/// </summary>
	int viewDistanceHalfMulChunkSize = 0;
	int destroyDistanceHalfMulChunkSize = 0;

	/// <summary>
	/// Time of the last Update pass, used for the UpdateInterval throttle.
	/// </summary>
	float time = 0;
	bool bHasInitExtraScenes = false;

	/// <summary>
	/// Per-chunk subscriber lists. The Remove methods drop a chunk's key when a removal leaves its
	/// list empty, so a key exists only while it has at least one action.
	/// </summary>
	Dictionary<Vector2Int, List<Action<Vector2Int>>> sceneChunkLoadedCallbacks = new Dictionary<Vector2Int, List<Action<Vector2Int>>>();
	Dictionary<Vector2Int, List<Action<Vector2Int>>> sceneChunkUnloadedCallbacks = new Dictionary<Vector2Int, List<Action<Vector2Int>>>();
	
	Dictionary<Vector2Int, List<Action<Vector2Int>>> serverChunkLoadedCallbacks = new Dictionary<Vector2Int, List<Action<Vector2Int>>>();
	Dictionary<Vector2Int, List<Action<Vector2Int>>> serverChunkUnloadedCallbacks = new Dictionary<Vector2Int, List<Action<Vector2Int>>>();

	/// <summary>
	/// Chunks whose scenes the scene manager has reported loaded, as opposed to chunksLoaded, which
	/// records chunks this manager asked to load.
	/// </summary>
	HashSet<Vector2Int> sceneChunksLoaded = new HashSet<Vector2Int>();
	/// <summary>
	/// A list rather than a set, so each AddKeepChunkLoaded adds an entry and each
	/// RemoveKeepChunkLoaded removes one. A chunk pinned twice stays pinned until it is released
	/// twice. UnloadChunk skips any chunk found here.
	/// </summary>
	List<Vector2Int> keepChunksLoaded = new List<Vector2Int>();
	float viewDistance = MinViewDistance;
	/// <summary>
	/// Extra scenes reported loaded by the scene manager; HasLoadedExtraScenes compares its count
	/// with extraScenes.
	/// </summary>
	List<LoadUnloadSceneData> extraScenesLoaded = new List<LoadUnloadSceneData>();
	/// <summary>
	/// When false, Update stops streaming and only reacts to the held keys 1 and 2.
	/// </summary>
	bool bWorldManagerAuto = true;

	Vector3 defaultGravity;

	/// <summary>
	/// Buffers reused each pass and cleared before filling, so the periodic checks do not allocate
	/// new lists.
	/// </summary>
	List<Vector2Int> distantChunkCache = new List<Vector2Int>();
	List<HawkNetworkObject> destroyNetworkObjectBatch = new List<HawkNetworkObject>();
	List<(Vector2Int min, Vector2Int max)> validPlayerTransformPositionCache = new List<(Vector2Int min, Vector2Int max)>();

	#region Unity Functions
	protected override void Awake()
	{
		base.Awake();

		// The view distance is set and the chunk scene table built here, before any Update or
		// callback can call GetChunkSceneName.
		SetViewDistance(viewDistance);
		RetrieveAllAvaliableChunks();

		if (Application.isPlaying)
		{
			networkManager = HawkNetworkManager.DefaultInstance;
			// Physics.gravity is global, so the previous value is saved for OnDestroy to restore.
			defaultGravity = Physics.gravity;
			SetGravity(gravity); // Must be done in playmode
			// Replaces the serialized view distance with the saved option when one is available.
			UpdateChunkDistance();
		}
	}

	private void OnEnable()
	{
		if (Application.isPlaying)
		{
			// The scene and player hooks are wired only in play mode; the settings hook is wired
			// in edit mode too.
			GameInstance.onAssignedPlayerCharacter += OnAssignedPlayerCharacter;
			GameInstance.onUnassignedPlayerCharacter += OnUnassignedPlayerCharacter;
			HawkSceneManager.onSceneLoaded += OnSceneLoaded;
			HawkSceneManager.onSceneUnloaded += OnSceneUnloaded;
			HawkSceneManager.onPreLoadActiveScene += OnPreLoadActiveScene;
		}

		SaveGameManager.onApplySettings += OnApplySettings;
	}

	private void OnDisable()
	{
		if (Application.isPlaying)
		{
			GameInstance.onAssignedPlayerCharacter -= OnAssignedPlayerCharacter;
			GameInstance.onUnassignedPlayerCharacter -= OnUnassignedPlayerCharacter;
			HawkSceneManager.onSceneLoaded -= OnSceneLoaded;
			HawkSceneManager.onSceneUnloaded -= OnSceneUnloaded;
			HawkSceneManager.onPreLoadActiveScene -= OnPreLoadActiveScene;
		}

		SaveGameManager.onApplySettings -= OnApplySettings;
	}

	/// <summary>
	/// Deactivation also runs OnDisable, which unsubscribes every handler. It also makes LoadScene
	/// refuse further loads until the object is active again.
	/// </summary>
	void OnPreLoadActiveScene(LoadUnloadSceneData sceneData)
	{
		// This is to prevent awaken being called.. dont really wanna when inactive
		this.gameObject.SetActive(false);
	}

	void OnApplySettings()
	{
		UpdateChunkDistance();
	}

	/// <summary>
	/// Reads the chunk distance from the saved options; with no save manager or no options data,
	/// the current view distance is kept.
	/// </summary>
	void UpdateChunkDistance()
	{
		if (SaveGameManager.Instance)
		{
			var data = SaveGameManager.Instance.GetOptionsData();
			if (data != null)
			{
				SetViewDistance(data.chunkDistance);
			}
		}
	}

	private void OnDestroy()
	{
		if (Application.isPlaying)
		{
			// Restores the gravity cached in Awake.
			Physics.gravity = defaultGravity;
		}
	}
	#endregion Unity Functions

	#region On Scene/Server Chunk Loaded/Unloaded Callbacks
	// OnServerChunkUnloaded::
	public void AddOnServerChunkUnloadedCallback(Vector2Int chunk, Action<Vector2Int> action)
	{
		// Creates the list on first use for a chunk. The same action can be added more than once
		// and is then invoked once per entry.
		if (serverChunkUnloadedCallbacks.TryGetValue(chunk, out List<Action<Vector2Int>> actions))
		{
			actions.Add(action);
		}
		else
		{
			actions = new List<Action<Vector2Int>>();
			actions.Add(action);
			serverChunkUnloadedCallbacks.Add(chunk, actions);
		}
	}

	// OnServerChunkUnloaded::
	public void RemoveOnServerChunkUnloadedCallback(Vector2Int chunk, Action<Vector2Int> action)
	{
		if (serverChunkUnloadedCallbacks.TryGetValue(chunk, out List<Action<Vector2Int>> actions))
		{
			if (actions.RemoveSwapBack(action))
			{
				if (actions.Count == 0)
				{
					serverChunkUnloadedCallbacks.Remove(chunk);
				}
			}
		}
	}
	
	// OnServerChunkLoaded::
	public void AddOnServerChunkLoadedCallback(Vector2Int chunk, Action<Vector2Int> action)
	{
		if (serverChunkLoadedCallbacks.TryGetValue(chunk, out List<Action<Vector2Int>> actions))
		{
			actions.Add(action);
		}
		else
		{
			actions = new List<Action<Vector2Int>>();
			actions.Add(action);
			serverChunkLoadedCallbacks.Add(chunk, actions);
		}
	}

	// OnServerChunkLoaded::
	public void RemoveOnServerChunkLoadedCallback(Vector2Int chunk, Action<Vector2Int> action)
	{
		if (serverChunkLoadedCallbacks.TryGetValue(chunk, out List<Action<Vector2Int>> actions))
		{
			if (actions.Remove(action))
			{
				if (actions.Count == 0)
				{
					serverChunkLoadedCallbacks.Remove(chunk);
				}
			}
		}
	}

	// OnSceneChunkUnloaded::
	public void AddOnSceneChunkUnloadedCallback(Vector2Int chunk, Action<Vector2Int> action)
	{
		if (sceneChunkUnloadedCallbacks.TryGetValue(chunk, out List<Action<Vector2Int>> actions))
		{
			actions.Add(action);
		}
		else
		{
			actions = new List<Action<Vector2Int>>();
			actions.Add(action);
			sceneChunkUnloadedCallbacks.Add(chunk, actions);
		}
	}

	// OnSceneChunkUnloaded::
	public void RemoveOnSceneChunkUnloadedCallback(Vector2Int chunk, Action<Vector2Int> action)
	{
		if (sceneChunkUnloadedCallbacks.TryGetValue(chunk, out List<Action<Vector2Int>> actions))
		{
			if (actions.Remove(action))
			{
				if (actions.Count == 0)
				{
					sceneChunkUnloadedCallbacks.Remove(chunk);
				}
			}
		}
	}

	// OnSceneChunkLoaded::
	public void AddOnSceneChunkLoadedCallback(Vector2Int chunk, Action<Vector2Int> action)
	{
		if (sceneChunkLoadedCallbacks.TryGetValue(chunk, out List<Action<Vector2Int>> actions))
		{
			actions.Add(action);
		}
		else
		{
			actions = new List<Action<Vector2Int>>();
			actions.Add(action);
			sceneChunkLoadedCallbacks.Add(chunk, actions);
		}
	}

	// OnSceneChunkLoaded::
	public void RemoveOnSceneChunkLoadedCallback(Vector2Int chunk, Action<Vector2Int> action)
	{
		if (sceneChunkLoadedCallbacks.TryGetValue(chunk, out List<Action<Vector2Int>> actions))
		{
			if (actions.Remove(action))
			{
				if (actions.Count == 0)
				{
					sceneChunkLoadedCallbacks.Remove(chunk);
				}
			}
		}
	}

    #endregion On Scene/Server Chunk Loaded/Unloaded Callbacks

    #region Chunk Loading/Unloading
    // Get ALL chunks position that can gets loaded
    void RetrieveAllAvaliableChunks()
    {
	    // The scene table is rebuilt first. Then the available set is reset to the whole grid, the
	    // same range IsChunkValid accepts, and the loaded set is emptied.
	    BatchAllChunkSceneNames();
	    
	    chunksAvaliable.Clear();
	    chunksLoaded.Clear();

	    for (int x = -(int)worldSizeExtent; x < (int)worldSizeExtent; x++)
	    {
		    for (int y = -(int)worldSizeExtent; y < (int)worldSizeExtent; y++)
		    {
			    Vector2Int chunk = new Vector2Int(x, y);
			    chunksAvaliable.Add(chunk);
		    }
	    }
    }

    void BatchAllChunkSceneNames()
    {
	    // With an empty load key, no table is built and allChunkScenes keeps its previous value.
	    if (String.IsNullOrEmpty(loadKey))
		    return;
	    
	    // Example with worldSizeExtent 10: axisCount is 20, giving 400 entries. Grid cell x=7,
	    // y=14 is chunk (-3,4) at index 154, and its path ends in the load key followed by _-3,4.
	    int axisCount = (int)worldSizeExtent * 2;
	    int totalChunkCount = axisCount * axisCount;
	    allChunkScenes = new LoadUnloadSceneData[totalChunkCount];

	    for (var x = 0; x < axisCount; x++)
	    {
		    for (var y = 0; y < axisCount; y++)
		    {
			    int index = x * axisCount + y;

			    var xOriginalSpace = -(int)worldSizeExtent + x;
			    var yOriginalSpace = -(int)worldSizeExtent + y;
						
			    var path = directoryPath + loadKey + "_" + xOriginalSpace.ToString() + "," + yOriginalSpace.ToString();
			    allChunkScenes[index] = new LoadUnloadSceneData(path, is_addressable: true, loadSceneMode: LoadSceneMode.Additive);
		    }
	    }
    }

    // Load all chunk scenes
    public void LoadAllChunks()
    {
	    // Iterates a copy because LoadChunk removes each chunk it loads from chunksAvaliable.
	    foreach (Vector2Int chunkPos in chunksAvaliable.ToArray())
	    {
		    LoadChunk(chunkPos);
	    }
    }

    // Unload all chunk scenes
    public void UnloadAllChunks()
    {
	    // Iterates a copy because UnloadChunk removes each chunk it unloads from chunksLoaded.
	    foreach (Vector2Int chunkPos in chunksLoaded.ToArray())
	    {
		    UnloadChunk(chunkPos);
	    }
    }

    // Load a list of extra scenes that gets loaded whenever a chunk is loaded
    public void LoadExtraScenes()
    {
	    if (extraScenes == null)
		    return;
	    
	    for (var i = 0; i < extraScenes.Length; i++)
	    {
		    string e = extraScenes[i];
		    LoadExtraScene(e);
	    }
    }

    // Loads an extra scene of name 'extraScene'
    public void LoadExtraScene(string extraScene)
    {
	    LoadExtraScene(new LoadUnloadSceneData(extraScene, is_addressable: true, loadSceneMode: LoadSceneMode.Additive));
    }

    public void LoadExtraScene(LoadUnloadSceneData extraScene)
    {
	    // The scene is recorded only when LoadScene reports success. A call made while this object
	    // is inactive leaves no entry and can be repeated later.
	    if (!loadedExtraScenes.Contains(extraScene))
	    {
		    if (!LoadScene(extraScene)) {}
		    else
		    {
			    loadedExtraScenes.Add(extraScene);
		    }
	    }
    }

    // Unload extra scenes, a counter reverse order to minimise the change exp. of unloading 
    // a scene that some other scene depends on.
    public void UnloadExtraScenes()
    {
	    if (loadedExtraScenes != null)
	    {
		    // Also walked from the end because UnloadExtraScene removes entries from this list.
		    for (int i = loadedExtraScenes.Count - 1; i >= 0; i--)
		    {
			    UnloadExtraScene(loadedExtraScenes[i]);
		    }
	    }
    }

    // Unloads an extra scene of name 'extraScene'
    public void UnloadExtraScene(string extraScene)
    {
	    UnloadExtraScene(new LoadUnloadSceneData(extraScene, is_addressable: true, loadSceneMode: LoadSceneMode.Additive));
    }

    public void UnloadExtraScene(LoadUnloadSceneData extraScene)
    {
	    // UnloadScene returns true on every path, so the entry is removed once the request is
	    // made.
	    if (UnloadScene(extraScene))
	    {
		    loadedExtraScenes.Remove(extraScene);
	    }
    }

    // Update loading/unloading chunks
    void Update()
    {
	    if (Application.isPlaying)
	    {
		    // In play mode only the server streams chunks; clients, and a missing network manager,
		    // return here. Outside play mode the editor streams chunks itself.
		    if (!networkManager || !networkManager.IsServer())
		    {
			    return;
		    }
	    }
	    
	    // Application.isEditor bypasses the throttle, so in the editor, play mode included, a pass
	    // runs every frame. A build runs at most once per 0.2 s.
	    if (Time.time - time >= UpdateInterval || Application.isEditor)
	    {
		    time = Time.time;

		    if (bWorldManagerAuto)
		    {
			    // Loading comes first. Distant chunks are then gathered into a list and unloaded
			    // separately, because UnloadChunk changes chunksLoaded, which GetDistantChunks
			    // enumerates.
			    LoadPlayerChunks();

			    GetDistantChunks(GameInstance.Instance.GetPlayerControllers(), distantChunkCache);
			    UnloadChunks(distantChunkCache);
		    }
		    else
		    {
			    if (Input.GetKey(KeyCode.Alpha1))
			    {
				    LoadPlayerChunks();
			    }
			    if (Input.GetKey(KeyCode.Alpha2))
			    {
				    UnloadAllChunks();
			    }
		    }

		    // Extra scenes load on the first pass that gets past the checks above, after that
		    // pass's chunk requests.
		    if (!bHasInitExtraScenes)
		    {
			    bHasInitExtraScenes = true;
			    LoadExtraScenes();
		    }
	    }
    }

    // Will load it's own chunk and the surroundine ones in a specified radius.
    public void LoadPlayerChunks()
    {
	    // Players without a transform are skipped. Each remaining player requests the box
	    // described in LoadChunksAroundTransform, and LoadChunk ignores chunks already loaded.
	    List<PlayerController> playerControllers = GameInstance.Instance.GetPlayerControllers();
	    for (int i = 0; i < playerControllers.Count; i++)
	    {
		    if (playerControllers[i].GetPlayerTransform())
		    {
			    LoadChunksAroundTransform(playerControllers[i].GetPlayerTransform());
		    }
	    }
    }

    // Checks if 'chunkPosition' is marked as loaded
    public bool IsChunkLoaded(Vector2Int chunkPosition)
    {
	    // A zero extent counts every chunk as loaded, so LoadChunk never loads anything in such a
	    // world.
	    if (worldSizeExtent == 0)
		    return true;
	    
	    return chunksLoaded.Contains(chunkPosition);
    }

    // Checks if chunk is avaliable for loading.
    bool IsChunkAvaliable(Vector2Int chunkPosition)
    {
	    return chunksAvaliable.Contains(chunkPosition);
    }

    public void LoadChunk(Vector2Int chunkPosition)
    {
	    if (!IsChunkLoaded(chunkPosition))
	    {
		    // Positions outside the grid map to null scene data and are ignored.
		    var scene = GetChunkSceneName(chunkPosition);
		    if (scene is null)
			    return;
		    
		    if (!LoadScene(scene))
		    {
			    // no scene was loaded
		    }
		    else
		    {
			    // The chunk moves from available to loaded before any callback runs, so callbacks
			    // already see it as loaded.
			    chunksLoaded.Add(chunkPosition);
			    chunksAvaliable.Remove(chunkPosition);

			    onServerChunkLoaded?.Invoke(chunkPosition);
			    if (serverChunkLoadedCallbacks.TryGetValue(chunkPosition, out List<Action<Vector2Int>> actions))
			    {
				    // Walked from the end, so a callback that removes its own entry through
				    // RemoveOnServerChunkLoadedCallback does not make the loop skip another.
				    for (int i = actions.Count - 1; i >= 0; i--)
				    {
					    actions[i].Invoke(chunkPosition);
				    }
			    }
		    }
	    }
    }

    void UnloadChunk(Vector2Int chunkPosition)
    {
	    if (IsChunkLoaded(chunkPosition))
	    {
		    // A pinned chunk stays loaded even when it is far from every player.
		    if (keepChunksLoaded.Contains(chunkPosition))
			    return;
		    
		    var scene = GetChunkSceneName(chunkPosition);
		    if (!UnloadScene(scene))
		    {
			    // no scene was loaded
		    }
		    else
		    {
			    // The chunk returns to chunksAvaliable, so a later LoadChunk can load it again.
			    chunksLoaded.Remove(chunkPosition);
			    chunksAvaliable.Add(chunkPosition);
			    
			    onServerChunkUnloaded?.Invoke(chunkPosition);
			    if (serverChunkUnloadedCallbacks.TryGetValue(chunkPosition, out List<Action<Vector2Int>> actions))
			    {
				    for (int i = actions.Count - 1; i >= 0; i--)
				    {
					    actions[i].Invoke(chunkPosition);
				    }
			    }
		    }
	    }
    }

    void UnloadChunks(List<Vector2Int> chunks)
    {
	    for (int i = chunks.Count - 1; i >= 0; i--)
	    {
		    UnloadChunk(chunks[i]);
	    }
    }

    #endregion Chunk Loading/Unloading

    #region Special Scenes Unloading/Loading
    public bool UnloadSpecialScene(string sceneName)
    {
	    return UnloadSpecialScene(new LoadUnloadSceneData(sceneName, is_addressable: true, loadSceneMode: LoadSceneMode.Additive));
    }
    
    public bool UnloadSpecialScene(LoadUnloadSceneData sceneData)
    {
	    // Refuses and warns when no loaded entry has the same path; matching is by GetPath, not by
	    // object identity.
	    if (!IsSpecialSceneLoaded(sceneData))
	    {
		    Debug.LogWarning("Special scene is not loaded: " + sceneData);
		    return false;
	    }

	    if (UnloadScene(sceneData))
	    {
		    // Only the first entry with the same path is removed; LoadSpecialScene never records a
		    // path twice.
		    for (int i = 0; i < loadedSpecialScenes.Count; i++)
		    {
			    if (loadedSpecialScenes[i].GetPath() == sceneData.GetPath())
			    {
				    loadedSpecialScenes.RemoveAt(i);
				    break;
			    }
		    }

		    return true;
	    }
	    return false;
    }
    
    public bool LoadSpecialScene(string sceneName)
    {
	    return LoadSpecialScene(new LoadUnloadSceneData(sceneName, is_addressable: true, loadSceneMode: LoadSceneMode.Additive));
    }

    public bool LoadSpecialScene(LoadUnloadSceneData sceneData)
    {
	    // A second request for a path that is already loaded returns false without loading again.
	    if (IsSpecialSceneLoaded(sceneData))
		    return false;
	    
	    // Registration is checked by exact raw path against specialScenes.
	    if (IsSpecialScene(sceneData))
	    {
		    if (LoadScene(sceneData))
		    {
			    loadedSpecialScenes.Add(sceneData);
			    return true;
		    }
	    }
	    else
	    {
		    Debug.LogError("Special scene is not registered in WorldManager: " + sceneData.GetPathRaw());
	    }
	    return false;
    }

    public bool IsSpecialSceneLoaded(LoadUnloadSceneData sceneData)
    {
	    for (int i = 0; i < loadedSpecialScenes.Count; i++)
	    {
		    if (loadedSpecialScenes[i].GetPath() == sceneData.GetPath())
		    {
			    return true;
		    }
	    }

	    return false;
    }
    #endregion Special Scenes Unloading/Loading

    #region Scene Loading / Unloading
    bool LoadScene(LoadUnloadSceneData sceneData)
    {
	    // Null scene data is reported as success, with nothing requested.
	    if (sceneData == null)
	    {
		    return true;
	    }

	    // While the object is inactive, for example after OnPreLoadActiveScene, no load is
	    // requested, and false tells the caller to record nothing.
	    if (!gameObject.activeInHierarchy)
	    {
		    return false;
	    }

	    var ls = sceneData.GetLoadedScene();
	    // The load is asynchronous; true only means the request was made.
	    HawkSceneManager.LoadSceneAsync(sceneData);
	    return true;
    }

    bool UnloadScene(LoadUnloadSceneData sceneData)
    {
	    if (sceneData == null)
	    {
		    return true;
	    }

	    // The unload is requested first. The scene handle is then read to find the network objects
	    // that belong to it.
	    HawkSceneManager.UnloadSceneAsync(sceneData);
	    
	    Scene scene = sceneData.GetLoadedScene();
	    // Objects are matched by the hash of their scene path; -1 stands for an empty path.
	    int scenePathHash = !string.IsNullOrEmpty(scene.path) ? scene.path.GetHashCode() : -1;
		    
	    // With no valid loaded scene, there is nothing to clean up.
	    if (!scene.IsValid())
		    return true;

	    // Only the server destroys objects. Scene objects are left alone; every other spawned
	    // behaviour in this scene has its network object collected into the reused batch and
	    // destroyed in one call.
	    if (networkManager && networkManager.IsServer())
	    {
		    destroyNetworkObjectBatch.Clear();
		    
		    var spawnedNetworkBehaviours = networkManager.GetSpawnedNetworkBehaviours();
		    for (int i = 0; i < spawnedNetworkBehaviours.Count; i++)
		    {
			    if (spawnedNetworkBehaviours[i])
			    {
				    if (!spawnedNetworkBehaviours[i].IsSceneObject())
				    {
					    if (spawnedNetworkBehaviours[i].gameObject.scene.path.GetHashCode() == scenePathHash)
					    {
						    destroyNetworkObjectBatch.Add(spawnedNetworkBehaviours[i].networkObject);
					    }
				    }
			    }
		    }

		    networkManager.DestroyNetworkObjectBatch(destroyNetworkObjectBatch, false);
	    }

	    return true;
    }

    #endregion Scene Loading / Unloading

    #region Getters

    void LoadChunksAroundTransform(Transform transform)
    {
	    // World x and z form the flat vector, matching the axes of the chunk grid.
	    Vector3 playerChunkPos = transform.position;
	    Vector2 playerChunkPosFlat = new Vector2(playerChunkPos.x, playerChunkPos.z);
	    
	    Vector2 min = playerChunkPosFlat - Vector2Int.one * viewDistanceHalfMulChunkSize;
	    Vector2 max = playerChunkPosFlat + Vector2Int.one * viewDistanceHalfMulChunkSize;

	    Vector2Int minChunkPos = WorldToChunkSpace(min);
	    Vector2Int maxChunkPos = WorldToChunkSpace(max);

	    // Both corners are inclusive. A player at (50,50) with a 150 radius gets min -100 -> chunk
	    // -1 and max 200 -> chunk 2, so chunks -1 to 2 load, a 4x4 block.
	    for (int x = minChunkPos.x; x <= maxChunkPos.x; x++)
	    {
		    for (int y = minChunkPos.y; y <= maxChunkPos.y; y++)
		    {
			    LoadChunk(new Vector2Int(x, y));
		    }
	    }
    }

    /// <summary>
    /// Clears the list, then adds each loaded chunk outside the box of half-width
    /// GetMaxChunkDistance around the position. At view distance 3 that half-width is 165, so for
    /// x=50 the box spans chunks -2 to 2 on that axis, one more chunk on the low side than loading
    /// uses.
    /// </summary>
    void GetDistantChunks(Vector3 position, List<Vector2Int> distantChunks)
    {
	    distantChunks.Clear();
	    int distanceAboveChunkSize = GetMaxChunkDistance();
	    
	    Vector2 playerChunkPosFlat = new Vector2(position.x, position.z);
	    Vector2 min = playerChunkPosFlat - Vector2Int.one * distanceAboveChunkSize;
	    Vector2 max = playerChunkPosFlat + Vector2Int.one * distanceAboveChunkSize;

	    Vector2Int minChunkPos = WorldToChunkSpace(min);
	    Vector2Int maxChunkPos = WorldToChunkSpace(max);

	    foreach (Vector2Int chunk in chunksLoaded)
	    {
		    // Bounds here are inclusive, as in the loading loop, and the wider distance adds
		    // margin before a chunk counts as distant.
		    if (chunk.x < minChunkPos.x || chunk.x > maxChunkPos.x || chunk.y < minChunkPos.y || chunk.y > maxChunkPos.y)
		    {
			    distantChunks.Add(chunk);
		    }
	    }
    }

    /// <summary>
    /// A loaded chunk is distant only when it lies outside every player's box. The boxes are
    /// computed once per player, then each loaded chunk is tested against them. With no player
    /// transforms the cache stays empty and every loaded chunk is listed.
    /// </summary>
    void GetDistantChunks(List<PlayerController> players, List<Vector2Int> distantChunks)
    {
	    distantChunks.Clear();
	    validPlayerTransformPositionCache.Clear();
	    
	    int distanceAboveChunkSize = GetMaxChunkDistance();
	    
	    for (var i = 0; i < players.Count; i++)
	    {
		    if (players[i].GetPlayerTransform())
		    {
			    Vector3 playerChunkPos = players[i].GetPlayerTransform().position;
			    Vector2 playerChunkPosFlat = new Vector2(playerChunkPos.x, playerChunkPos.z);
			    Vector2 min = playerChunkPosFlat - Vector2Int.one * distanceAboveChunkSize;
			    Vector2 max = playerChunkPosFlat + Vector2Int.one * distanceAboveChunkSize;

			    Vector2Int minChunkPos = WorldToChunkSpace(min);
			    Vector2Int maxChunkPos = WorldToChunkSpace(max);
			    
			    // Example at view distance 3: players at x=50 and x=1050 give boxes -2..2 and
			    // 8..12 on x, so a loaded chunk at x=5 is distant.
			    validPlayerTransformPositionCache.Add((minChunkPos, maxChunkPos));
		    }
	    }
	    
	    foreach (Vector2Int chunk in chunksLoaded)
	    {
		    bool bIsExtraChunk = true;
		    
		    for (var i = 0; i < validPlayerTransformPositionCache.Count; i++)
		    {
			    var tuple = validPlayerTransformPositionCache[i];
			    if (chunk.x >= tuple.min.x && chunk.x <= tuple.max.x && chunk.y >= tuple.min.y && chunk.y <= tuple.max.y)
			    {
				    bIsExtraChunk = false;
				    break;
			    }
		    }
		    
		    if (bIsExtraChunk)
		    {
			    distantChunks.Add(chunk);
		    }
	    }
    }

    /// <summary>
    /// Returns the set itself, so changing it changes this manager's own bookkeeping.
    /// </summary>
    public HashSet<Vector2Int> GetAllLoadedChunks()
    {
	    return chunksLoaded;
    }

    /// <summary>
    /// Builds a new set on each call, merging the 3x3 block around each player's chunk. A player at
    /// (250, 0, -30) is in chunk (2,-1) and adds x 1 to 3 and y -2 to 0. Neighbours outside the
    /// grid are not filtered out.
    /// </summary>
    public HashSet<Vector2Int> GetAllPlayersChunks()
    {
	    HashSet<Vector2Int> playersChunks = new HashSet<Vector2Int>();
	    
	    foreach (PlayerController pc in GameInstance.Instance.GetPlayerControllers())
	    {
		    if (pc.GetPlayerTransform())
		    {
			    Vector2Int playerChunk = WorldToChunkSpace(pc.GetPlayerTransform().position);
			    
			    Vector2Int min = playerChunk - Vector2Int.one * 1;
			    Vector2Int max = playerChunk + Vector2Int.one * 1;

			    for (int x = min.x; x <= max.x; x++)
			    {
				    for (int y = min.y; y <= max.y; y++)
				    {
					    playersChunks.Add(new Vector2Int(x, y));
				    }
			    }
		    }
	    }

	    return playersChunks;
    }
    
    bool TryParseChunkFromSceneName(string scenename, out Vector2Int chunk)
    {
	    chunk = Vector2Int.zero;
	    
	    // Requires the load key followed by an underscore anywhere in the name, then drops
	    // everything up to the first underscore. The rest, such as -3,4, must split on the comma
	    // into exactly two parts, parsed with int.Parse, which throws on text that is not a
	    // number.
	    if (scenename.Contains(loadKey + "_"))
	    {
		    int underScoreIndex = scenename.IndexOf('_');
		    if (underScoreIndex >= 0)
		    {
			    scenename = scenename.Remove(0, underScoreIndex + 1);
			    
			    string[] split = scenename.Split(',');
			    if (split.Length == 2)
			    {
				    int x = int.Parse(split[0]);
				    int y = int.Parse(split[1]);

				    chunk = new Vector2Int(x, y);
				    return true;
			    }
		    }
	    }

	    return false;
    }

    public bool IsSceneAnExtraScene(LoadUnloadSceneData sceneData)
    {
	    // Matches when any configured extra name occurs anywhere in the raw path.
	    string path = sceneData.GetPathRaw();

	    foreach (string extra in extraScenes)
	    {
		    if (path.Contains(extra))
		    {
			    return true;
		    }
	    }
	    
	    return false;
    }
    
    void OnSceneLoaded(LoadUnloadSceneData sceneData)
    {
	    // Chunk scenes fire the global event, then the chunk's own list, and only then join
	    // sceneChunksLoaded. Other scenes are recorded if they match an extra scene name.
	    if (TryParseChunkFromSceneName(sceneData.GetName(), out Vector2Int chunk))
	    {
		    onSceneChunkLoaded?.Invoke(chunk);

		    if (sceneChunkLoadedCallbacks.TryGetValue(chunk, out List<Action<Vector2Int>> actions))
		    {
			    for (var i = 0; i < actions.Count; i++)
			    {
				    actions[i].Invoke(chunk);
			    }
		    }
		    
		    sceneChunksLoaded.Add(chunk);
	    }
	    else
	    {
		    if (IsSceneAnExtraScene(sceneData))
		    {
			    extraScenesLoaded.Add(sceneData);
		    }
	    }
    }
    
    void OnSceneUnloaded(LoadUnloadSceneData sceneData, string scenePath)
    {
	    // Any exception from parsing or from a callback is logged here instead of escaping the
	    // scene manager's notification.
	    try
	    {
		    if (TryParseChunkFromSceneName(sceneData.GetName(), out Vector2Int chunk))
		    {
			    onSceneChunkUnloaded?.Invoke(chunk);

			    if (sceneChunkUnloadedCallbacks.TryGetValue(chunk, out List<Action<Vector2Int>> actions))
			    {
				    for (var i = 0; i < actions.Count; i++)
				    {
					    actions[i].Invoke(chunk);
				    }
			    }
			    
			    sceneChunksLoaded.Remove(chunk);
		    }
		    else
		    {
			    if (IsSceneAnExtraScene(sceneData))
			    {
				    extraScenesLoaded.Remove(sceneData);
			    }
		    }
	    }
	    catch (Exception e)
	    {
		    Debug.LogError(e.ToString());
	    }
    }

    void OnAssignedPlayerCharacter(PlayerCharacter playerCharacter)
    {
	    if (!HawkNetworkManager.DefaultInstance.IsServer())
	    {
		    return;
	    }
	    
	    // Run on main thread to make sure the spawning of the chunks are done there
	    if (!playerCharacter)
		    return;
	    
	    // The lambda checks the character again because it runs later, in LateUpdate, when the
	    // character may already be destroyed.
	    MainThreadManager.Run(() =>
	    {
		    if (playerCharacter && playerCharacter.GetPlayerTransform())
		    {
			    LoadChunksAroundTransform(playerCharacter.GetPlayerTransform());
		    }
	    }, UpdateMode.LateUpdate, bPostponeToNextFrameIfNecessary:true);

	    WorldDynamicObject playerWDO = playerCharacter.GetWorldDynamicObject();
	    // Subscribing here and unsubscribing in OnUnassignedPlayerCharacter pairs one handler with
	    // each assigned character.
	    if (playerWDO)
	    {
		    playerWDO.onChangedChunkPosition += OnPlayerChangedChunkPosition;
	    }
    }

    void OnUnassignedPlayerCharacter(PlayerCharacter playerCharacter)
    {
	    if (!HawkNetworkManager.DefaultInstance.IsServer())
	    {
		    return;
	    }
	    
	    if (!playerCharacter)
		    return;

	    WorldDynamicObject playerWDO = playerCharacter.GetWorldDynamicObject();
	    if (playerWDO)
	    {
		    playerWDO.onChangedChunkPosition -= OnPlayerChangedChunkPosition;
	    }
    }

    void OnPlayerChangedChunkPosition(WorldDynamicObject worldDynamicObject, Vector2Int previousChunkPosition, Vector2Int newChunkPosition)
    {
	    // The chunk positions are not used; only the object is forwarded.
	    onPlayerChangedChunk?.Invoke(worldDynamicObject);
    }
    
    public int GetMaxChunkDistance()
    {
	    // 10% larger than the load half-width: 165 instead of 150 at view distance 3, and 275
	    // instead of 250 at 5. As a result, a chunk just outside the load box is not yet counted
	    // as distant.
	    return destroyDistanceHalfMulChunkSize;
    }

    public bool HasLoadedExtraScenes()
    {
	    // True when the scene manager has reported as many extra scenes loaded as are configured,
	    // or when the server type is the editor fake server.
	    return extraScenes.Length == extraScenesLoaded.Count || WobblyNetworkManager.Instance.GetServerType() == WobblyNetworkManager.ServerType.EditorFakeServer;
    }
    
    public void AddKeepChunkLoaded(Vector2Int chunk)
    {
	    // Loads the chunk if needed before pinning it; the pin is added even for a position
	    // outside the grid.
	    if (!IsChunkLoaded(chunk))
	    {
		    LoadChunk(chunk);
	    }

	    keepChunksLoaded.Add(chunk);
    }

    public void RemoveKeepChunkLoaded(Vector2Int chunk)
    {
	    keepChunksLoaded.Remove(chunk);
    }

    public Scene GetSceneByChunk(Vector2Int chunkPosition)
    {
	    var sceneData = GetChunkSceneName(chunkPosition);
	    // Positions outside the grid return the default Scene value.
	    if (sceneData is not null)
	    {
		    return sceneData.GetLoadedScene();
	    }

	    return default(Scene);
    }

    public bool IsSceneChunkLoaded(Vector2Int chunk)
    {
	    return sceneChunksLoaded.Contains(chunk);
    }

    public bool IsChunkValid(Vector2Int chunkPosition)
    {
	    // The valid range runs from -worldSizeExtent up to, but not including, worldSizeExtent on
	    // each axis, the same cells that BatchAllChunkSceneNames fills.
	    if (chunkPosition.x < -worldSizeExtent || chunkPosition.y < -worldSizeExtent || chunkPosition.x >= worldSizeExtent || chunkPosition.y >= worldSizeExtent)
	    {
		    return false;
	    }

	    return true;
    }

    public List<Vector2Int> GetKeepChunksLoaded()
    {
	    return keepChunksLoaded;
    }
    
    public LoadUnloadSceneData GetChunkSceneName(Vector2Int chunkPosition)
    {
	    if (!IsChunkValid(chunkPosition))
		    return null;
	    
	    // Shifts the position into 0-based grid cells: with extent 10, chunk (-3,4) becomes (7,14)
	    // and reads index 7 * 20 + 14 = 154.
	    chunkPosition.x += (int)worldSizeExtent;
	    chunkPosition.y += (int)worldSizeExtent;
	    
	    int axisCount = (int)worldSizeExtent * 2;
	    return allChunkScenes[chunkPosition.x * axisCount + chunkPosition.y];
    }

    public static Vector3 ChunkSpaceToWorld(Vector2Int chunkPos)
    {
	    // Returns the chunk's minimum corner on the ground plane: chunk (2,-3) maps to (200, 0,
	    // -300). WorldToChunkSpace maps any point from there up to the next corner back to the
	    // same chunk.
	    Vector3 position = new Vector3(chunkPos.x, 0, chunkPos.y);
		    
	    position.x *= ChunkSize;
	    position.z *= ChunkSize;

	    return position;
    }

    public static Vector3 ChunkSpaceToWorld(Vector2Int chunkPos, int chunkSize)
    {
	    Vector3 position = new Vector3(chunkPos.x, 0, chunkPos.y);
		    
	    position.x *= chunkSize;
	    position.z *= chunkSize;

	    return position;
    }
    
    public static Vector2Int WorldToClosestChunkSpace(Vector2 position)
    {
	    // Rounds to the nearest chunk corner rather than flooring: x=160 gives 2 here but 1 from
	    // WorldToChunkSpace.
	    int x = Mathf.RoundToInt(position.x / ChunkSize); // forward
	    int y = Mathf.RoundToInt(position.y / ChunkSize); // side
	    return new Vector2Int(x, y);
    }
    
    public static Vector2Int WorldToClosestChunkSpace(Vector2 position, int chunkSize)
    {
	    int x = Mathf.RoundToInt(position.x / chunkSize); // forward
	    int y = Mathf.RoundToInt(position.y / chunkSize); // side
	    return new Vector2Int(x, y);
    }
    
    public static Vector2Int WorldToChunkSpace(Vector2 position)
    {
	    // Flooring keeps negative positions in the chunk below, so x=-30 gives -1, not 0. The
	    // Vector2 overloads expect world x and z packed into x and y.
	    int x = Mathf.FloorToInt(position.x / ChunkSize); // forward
	    int y = Mathf.FloorToInt(position.y / ChunkSize); // side
	    return new Vector2Int(x, y);
    }
    
    public static Vector2Int WorldToChunkSpace(Vector2 position, int chunkSize)
    {
	    int x = Mathf.FloorToInt(position.x / chunkSize); // forward
	    int y = Mathf.FloorToInt(position.y / chunkSize); // side
	    return new Vector2Int(x, y);
    }

    public static Vector2Int WorldToChunkSpace(Vector3 position)
    {
	    // Reads world z for the second coordinate and ignores height.
	    int x = Mathf.FloorToInt(position.x / ChunkSize); // forward
	    int y = Mathf.FloorToInt(position.z / ChunkSize); // side
	    return new Vector2Int(x, y);
    }
    
    public static Vector2Int WorldToChunkSpace(Vector3 position, int chunkSize)
    {
	    int x = Mathf.FloorToInt(position.x / chunkSize); // forward
	    int y = Mathf.FloorToInt(position.z / chunkSize); // side
	    return new Vector2Int(x, y);
    }

    public int GetWorldExtents()
    {
	    return (int)worldSizeExtent;
    }

    public void SetViewDistance(float viewDistance)
    {
	    // Clamps before anything is stored, so a saved value of 8 is treated as 5.
	    viewDistance = Mathf.Clamp(viewDistance, MinViewDistance, MaxViewDistance);
	    this.viewDistance = viewDistance;
	    // Half the view distance in world units, taken on each side of a player. At the minimum of
	    // 3 this is 150, so a player at x=50 loads chunks -1 to 2; at the maximum of 5 it is 250.
	    viewDistanceHalfMulChunkSize = (int)((viewDistance * 0.5f) * ChunkSize);
	    // Half the view distance widened by 10%: 165 at 3 and 275 at 5, as returned by
	    // GetMaxChunkDistance.
	    destroyDistanceHalfMulChunkSize = (int)((viewDistance * 1.1f) * 0.5f * ChunkSize);
    }

    public bool IsWorldManagerAuto()
    {
	    return bWorldManagerAuto;
    }

    public void SetWorldManagerAuto(bool bWorldManagerAuto)
    {
	    // Switching off stops automatic loading and unloading in Update; chunks already loaded
	    // stay loaded.
	    this.bWorldManagerAuto = bWorldManagerAuto;
    }

    public bool IsSpecialScene(LoadUnloadSceneData sceneData)
    {
	    // Exact match on the raw path, unlike the substring match used for extra scenes.
	    for (int i = 0; i < specialScenes.Length; i++)
	    {
		    if (specialScenes[i] == sceneData.GetPathRaw())
		    {
			    return true;
		    }
	    }

	    return false;
    }

    public string[] GetExtraScenes()
    {
	    return extraScenes;
    }

    public Vector3 GetGravity()
    {
	    return gravity;
    }

    public bool IsUsingMeshCombineInChunks()
    {
	    return bEditorUseMeshCombineInChunks;
    }
    
    public void SetGravity(Vector3 gravity)
    {
	    // Stores the value and applies it to the global Physics.gravity at once; in play mode,
	    // OnDestroy restores the gravity saved in Awake.
	    this.gravity = gravity;
	    Physics.gravity = gravity;
    }
    #endregion Getters
}
