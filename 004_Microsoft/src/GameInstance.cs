/*
 * Keeps one persistent object that starts the game's managers, loads a fixed set of scenes, sets
 * the physics tick rate from an option shared by the host, and tracks every player controller and
 * character that registers with it. Awake creates or touches the other singletons and loads save
 * data. Each Update then toggles the debug views, picks the physics precision, watches the screen
 * size and counts frames. Load and Play turn a LoadScene value into a scene request or into a
 * hosted or offline session, and static events report scene loads, screen changes and player
 * registration. Controllers and characters enter the shared lists only through Assign and leave
 * through Unassign, and every lookup and destroy helper here walks those lists.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using System;
using System.Collections.Generic;
using Rewired;
using HawkNetworking;
using FMODUnity;
using Utils;

#region GlobalTypes
/// <summary>
/// Scenes this class can load by name; Invaild is what the reverse path lookup returns for a scene
/// it does not map, and the scene events are not raised for it.
/// </summary>
public enum LoadScene
{
    Invaild,

    MainMenu,
    WobblyIsland,

    #region Arcade
    Arcade_Lobby,
    #endregion
}
#endregion

/// <summary>
/// Runs at execution order -999, so its Awake and Update come before scripts at the default order
/// of 0. The other singletons therefore exist by the time ordinary scene scripts start.
/// </summary>
[DefaultExecutionOrder(-999)]
[RequireComponent(typeof(GameInstanceMode))]
[RequireComponent(typeof(GameInstanceDebug))]
[UnitySingleton(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.ExistsInScene }, false, "", true, true)]
public class GameInstance : UnitySingleton<GameInstance>
{
    // TAG - Major . Minor . Patch . Patch Minor - Revision

    public const string VERSION_TAG = "EARLYACCESS";
    public const string VERSION_MAJOR = "0";
    public const string VERSION_MINOR = "9";
    public const string VERSION_PATCH = "6";
    public const string VERSION_REVISION = "7b67a5e88b";

    public const string VERSION_PATCH_MINOR = "5";

    #region DYNAMIC
    public const string VERSION_NO_TAG_NO_REV = VERSION_MAJOR + "." + VERSION_MINOR + "." + VERSION_PATCH + "." + VERSION_PATCH_MINOR;
    public const string VERSION = VERSION_TAG + "-" + VERSION_NO_TAG_NO_REV + "-" + VERSION_REVISION;
    #endregion

    //maximum times this will run on the client when the hardware is not capable of running the game at the desired tickrate - in
    //terms of the time in between fixed updates... "maximum fixed time between fixed updates" - might be a better explanation
    public const int MaxFixedUpdate = 2;

    // Read with Guid.Parse and new Guid in Play, CheckTutorial and IsTutorialCompleted, so it must
    // hold a GUID in a format those accept, or those calls throw FormatException.
    [SerializeField]
    [WorldMission]
    private string tutorialMissionid;

    [SerializeField]
    private GameObject ingameDebugConsolePrefab;

    // Either the Rewired InputManager already in a scene or one made from the Resources prefab;
    // set once in InitializeRewired.
    private InputManager inputManager;
    private GameInstanceMode instanceMode;

    // Non-null only while the F6 console is open; UpdateInGameConsole uses it to decide between
    // opening and closing.
    private GameObject ingameDebugConsoleInstance;

    // Lazily found and cached by GetGamemode; Unity's null check makes it search again after the
    // cached gamemode is destroyed.
    private BaseGamemode gamemode;
    // Last screen size seen; it starts at zero, so the first Update always raises
    // onScreenSizeChanged.
    private Vector2 currentResolution;

    // Cached in Awake and used without a null check in FixedUpdate and UpdateOptimizePhysics, so
    // those rely on Awake having set it.
    private HawkNetworkManager networkManager;
    private SaveGameManager saveGameManager;

    //use this only to check if this instance have begin destoryed
    private bool bApplicationQuitting;

    // On the host it holds the precision last broadcast to clients; on a client it holds the last
    // packet received from the host, which GetServerPhysicsPrecisionMode reads.
    private PhysicsPrecisionModePacket physicsPrecisionPacket;

    private GameInstanceDebug instanceDebug;

    //held onto for the UI FPS counter
    private float fpsDeltaTime;
    // Whole frames per second returned by GetFPS, refreshed at most once per second by UpdateFPS.
    private int fps;
    // Time.time of the last fps refresh.
    private float fpsTime;

    private static bool bIsBuildingContentEditor;

    // Precision whose timestep is applied now; fixedDeltaTime is rewritten only when the chosen
    // mode differs from this.
    private PhysicsPrecisionMode currentPhysicsPrecision;

    // Every registered controller, local and remote, in Assign order; its count feeds the
    // "playercount" server data and the joinable check.
    private List<PlayerController> activeControllers = new List<PlayerController>();
    private List<PlayerCharacter> activeCharacters = new List<PlayerCharacter>();
    // The subset of activeControllers whose IsLocal was true at Assign time;
    // GetFirstLocalPlayerController returns its first entry.
    private List<PlayerController> activeLocalControllers = new List<PlayerController>();

    #region Scene names
    private const string SCENE_MAINMENU = "Game/Scenes/MainMenu";
    private const string SCENE_WOBBLYISLAND = "Game/Scenes/WobblyIsland";
    private const string SCENE_ARCADE_LOBBY = "Arcade/ArcadeLobby/Scenes/ArcadeLobby";
    #endregion

    #region UNITY MONOLITHIC
    // Sets up the whole game once. A second copy of this object returns right after base.Awake, so
    // only the first instance touches managers or loads saves. Rewired comes first so an
    // InputManager exists before the other managers start. The network manager is cached before
    // Initialized and the UI singletons are touched after the core managers.
    protected override void Awake()
    {
        base.Awake();

        //be authoritative singleton
        if (this != GetRawInstance() && GetRawInstance() != null)
        {
            return;
        }

        instanceDebug = GetComponent<GameInstanceDebug>();
        // Debug overlay starts hidden; F5 in UpdateInput turns it on.
        instanceDebug.enabled = false;

        //make sure we have a rewired input manager
        InitializeRewired();

        //touch the instance of our platform
        PlatformInstance.TouchInstance();

        networkManager = HawkNetworkManager.DefaultInstance;

        Initialized();



        InitializedUI();

        instanceMode = GetComponent<GameInstanceMode>();

        Cursor.lockState = CursorLockMode.Locked;
        Debug.Log(VERSION);
        Debug.Log("Graphics Multithreaded: " + SystemInfo.graphicsMultiThreaded);
        Debug.Log("Graphics Multithreaded Mode: " + SystemInfo.renderingThreadingMode);

        #region Fmod
        FMODUnity.RuntimeManager.Instance.isOverlayEnabled = false;
        #endregion
    }

    // These events are static, so each subscription here has a matching removal in OnDisable;
    // otherwise handlers would stay attached to a disabled or destroyed instance.
    private void OnEnable()
    {
        WobblyNetworkManager.onServerPlayerConnected += OnServerPlayerConnected;
        
        // Server and client disconnects both lead to OnNetworkCleanup, which force-destroys every
        // tracked character and controller.
        WobblyNetworkManager.onServerDisconnected += OnNetworkCleanup;
        WobblyNetworkManager.onClientDisconnected += OnNetworkCleanup;

        //network recieve
        WobblyNetworkManager.onMessageRecieved += OnMessageRecieved;



        // The pre-load hook saves and shows the loading screen before the active scene changes;
        // the loaded hook does cleanup afterwards.
        HawkSceneManager.onPreLoadActiveScene += OnPreLoadActiveScene;
        HawkSceneManager.onSceneLoaded += OnSceneLoaded;
    }
    private void OnDisable()
    {
        WobblyNetworkManager.onServerPlayerConnected -= OnServerPlayerConnected;

        WobblyNetworkManager.onServerDisconnected -= OnNetworkCleanup;
        WobblyNetworkManager.onClientDisconnected -= OnNetworkCleanup;

        //network recieve
        WobblyNetworkManager.onMessageRecieved -= OnMessageRecieved;



        HawkSceneManager.onPreLoadActiveScene -= OnPreLoadActiveScene;
        HawkSceneManager.onSceneLoaded -= OnSceneLoaded;
    }

    // Sets the flag that makes Load ignore any scene request made while the application shuts
    // down.
    protected override void OnApplicationQuit()
    {
        base.OnApplicationQuit();

        bApplicationQuitting = true;
    }
    #endregion

    #region Initialization
    // Touches each manager singleton so it exists before any scene script asks for it. The audio
    // banks load only when a loader is already present, and the word-filter manager is created
    // only if no instance exists. Save data is loaded last and the save manager cached, since
    // GetPhysicsPrecisionMode reads options from that cached reference every frame.
    private void Initialized()
    {
        if (AudioBankLoader.Instance)
        {
            AudioBankLoader.Instance.Load();
        }

        WobblyNetworkManager.TouchInstance();
        NetworkCoroutine.TouchInstance();

        PersistentContentManager.TouchInstance();

        ConstantEventSystemInstance.TouchInstance();
        DynamicResolutionManager.TouchInstance();
        LocalPlayerManager.TouchInstance();
        PerFrameManager.TouchInstance();
        MusicManager.TouchInstance();
        TerrainLayerSurfaceManager.TouchInstance();
        RichPresenceManager.TouchInstance();

        SaveGameManager.TouchInstance();

        VegetationManager.TouchInstance();

        HawkNetworkManager.TouchInstance();

        ArcadeInstance.TouchInstance();

        ModManager.TouchInstance();

        if (!Crosstales.BWF.BWFManager.GetRawInstance())
        {
            Crosstales.BWF.BWFManager.CreateInstance(true, true, false);
        }


        // LoadAll is skipped if the save manager is still null after being touched, and the cached
        // field then stays null.
        SaveGameManager.Instance?.LoadAll();
        saveGameManager = SaveGameManager.Instance;
    }

    // The statistics canvas is created but hidden straight away, so it appears only when something
    // shows it.
    private void InitializedUI()
    {
        UIConstantCanvas.TouchInstance();
        UIStatisticsCanvas.TouchInstance();
        UILoadingCanvas.TouchInstance();

        UIStatisticsCanvas.Instance?.Hide();
    }

    //do not call until our own instance is ready
    private void InitializeRewired()
    {
        // Reuses an InputManager already in the loaded scenes and instantiates the Resources
        // prefab only when none is found, so only one Rewired manager exists.
        inputManager = FindObjectOfType<InputManager>();

        if (!inputManager)
        {
            InputManager prefab = Resources.Load<InputManager>("Prefabs/Utils/Rewired Input Manager");

            inputManager = Instantiate(prefab);
        }
    }
    #endregion

    #region Loading
    // Requests an asynchronous load of one of the mapped scenes in Single mode. The optional
    // callback runs only after the scene-complete event plus the 0.3 second delay in
    // InvokeDelayOnSceneLoaded. The server type is set before the load starts, so listeners see
    // the new type during the load.
    public void Load(LoadScene loadScene, Action<LoadUnloadSceneData> onSceneLoaded = null)
    {
        if (bApplicationQuitting)
        {
            return;
        }

        //handle scenes
        var scenedata = GetSceneData(loadScene);

        if (onSceneLoaded != null)
        {
            // Wraps the callback in a coroutine on this object, so it needs this GameInstance to
            // be alive and active when the load completes.
            scenedata.complete += (x) =>
            {
                StartCoroutine(InvokeDelayOnSceneLoaded(x, onSceneLoaded));
            };
        }
        
        UpdateServerType(loadScene);
        
        // GetSceneData builds a fresh object here, so the unload request is separate from the one
        // carrying the callback. Only the scene the game is in is unloaded first (a reload): a
        // second request for a scene still loading (the exit button and the disconnect both load
        // the main menu) must not unload it once it has loaded as the only scene.
        if (GetActiveLoadScene() == loadScene)
            HawkSceneManager.UnloadSceneAsync(GetSceneData(loadScene));
        HawkSceneManager.LoadSceneAsync(scenedata);
    }
    #endregion

    #region Unity
    // Maps the scene to the mode's server game type: WobblyIsland and Arcade_Lobby get their own
    // types, and MainMenu or any other value gets None.
    private void UpdateServerType(LoadScene loadScene)
    {
        if (!instanceMode)
            return;

        switch (loadScene)
        {
            case LoadScene.WobblyIsland:
                {
                    instanceMode.SetServerTypeGame(ServerTypeGame.WobblyIsland);
                    break;
                }
            case LoadScene.Arcade_Lobby:
                {
                    instanceMode.SetServerTypeGame(ServerTypeGame.ArcadeLobby);
                    break;
                }
            default:
                instanceMode.SetServerTypeGame(ServerTypeGame.None);
                break;
        }
    }

    // Runs each frame in a fixed order: debug toggle, physics tick, screen size check, fps sample,
    // then the F6 console.
    private void Update()
    {
        UpdateInput();

        UpdateOptimizePhysics();

        UpdateScreenSizeChanged();
        UpdateFPS();
        UpdateInGameConsole();

    }

    // On any instance that is not the server, transform changes are pushed to the physics engine
    // before each physics step with Physics.SyncTransforms.
    private void FixedUpdate()
    {
        if (!networkManager.IsServer())
        {
            Physics.SyncTransforms();
        }
    }
    // F6 toggles one console instance. It is marked DontDestroyOnLoad, so it survives scene loads
    // until F6 is pressed again.
    private void UpdateInGameConsole()
    {
        if (Input.GetKeyDown(KeyCode.F6))
        {
            if (ingameDebugConsoleInstance)
            {
                Destroy(ingameDebugConsoleInstance);
                ingameDebugConsoleInstance = null;
            }
            else
            {
                if (ingameDebugConsolePrefab)
                {
                    ingameDebugConsoleInstance = Instantiate(ingameDebugConsolePrefab);
                    if (ingameDebugConsoleInstance)
                    {
                        DontDestroyOnLoad(ingameDebugConsoleInstance);
                    }
                }
            }
        }
    }

    //just using the classic FPS counter as UI is internal
    private void UpdateFPS()
    {
        // Exponential moving average of the unscaled frame time with weight 0.1. At a steady 0.02
        // seconds per frame it settles at 0.02, giving fps = round(1 / 0.02) = 50; a single slow
        // frame of 0.12 from that state only moves it to 0.03.
        fpsDeltaTime += (Time.unscaledDeltaTime - fpsDeltaTime) * 0.1f;

        // Uses Time.time, so the displayed value refreshes once per second of game time rather
        // than every frame.
        if (Time.time - fpsTime >= 1.0f)
        {
            fpsTime = Time.time;
            fps = Mathf.RoundToInt(1.0f / fpsDeltaTime);
        }
    }

    private void UpdateScreenSizeChanged()
    {
        // Compares int screen sizes with the float vector; exact for any real screen size, so the
        // event fires only on an actual change.
        if (Screen.width != currentResolution.x || Screen.height != currentResolution.y)
        {
            currentResolution = new Vector2(Screen.width, Screen.height);
            onScreenSizeChanged?.Invoke(currentResolution);
        }

    }

    // Chooses one physics precision for the session. The host, and any instance that is not
    // connected, read the local option. The host also sends the option to all other peers whenever
    // it differs from the last packet. Connected clients use the host's value, so all peers step
    // physics at the same rate.
    private void UpdateOptimizePhysics()
    {
        //DYNAMIC TICKRATE
        PhysicsPrecisionMode physicsPrecision;
        if (networkManager.IsServer() || !networkManager.IsConnected())
        {
            physicsPrecision = GetPhysicsPrecisionMode();

            if (networkManager.IsServer())
            {
                if (physicsPrecision != physicsPrecisionPacket.physicsPrecision)
                {
                    physicsPrecisionPacket.physicsPrecision = physicsPrecision;
                    networkManager.HawkSendMessageOthers(HawkDeliveryMethod.Reliable, (byte)MessageType.PhysicsPrecision, physicsPrecisionPacket.SerializeNonAlloc());
                }
            }
        }
        else
        {
            physicsPrecision = GetServerPhysicsPrecisionMode();
        }
        
        // High gives fixedDeltaTime 1/60 (about 0.0167 s) and maximumDeltaTime about 0.0333 s; Low
        // gives 1/30 and about 0.0667 s. Capping maximumDeltaTime at MaxFixedUpdate steps limits a
        // slow frame to two physics steps.
        if (physicsPrecision != currentPhysicsPrecision)
        {
            switch (physicsPrecision)
            {
                case PhysicsPrecisionMode.High:
                    Time.fixedDeltaTime = 1f / 60f;
                    break;
                case PhysicsPrecisionMode.Low:
                    Time.fixedDeltaTime = 1f / 30f;
                    break;
            }

            // Recomputed even for a mode the switch does not handle, in which case the previous
            // fixedDeltaTime is kept and only the cap is refreshed.
            Time.maximumDeltaTime = Time.fixedDeltaTime * MaxFixedUpdate;

            currentPhysicsPrecision = physicsPrecision;
        }
    }

    // F5 flips the debug component's enabled flag, which IsDebugShowing reports.
    private void UpdateInput()
    {
        if (Input.GetKeyDown(KeyCode.F5))
        {
            instanceDebug.enabled = !instanceDebug.enabled;
        }
    }
    #endregion

    #region API
    // Starts a hosted or offline session after the tutorial check. Nothing happens when there is
    // no mission save data. With bForceTutorial the tutorial mission is marked not completed and
    // play starts at once, with no prompt. Otherwise CheckTutorial decides, and the "no tutorial"
    // path marks the tutorial completed before playing.
    public void Play(bool bOnline, LoadScene loadScene, WobblyNetworkFilter networkFilter, bool bForceTutorial = false)
    {
        if (SaveGameManager.Instance.GetSaveMissionData() != null)
        {
            //remove tutorial completion for replaying the tutorial
            if (bForceTutorial)
            {
                SaveMissionData saveMissionDatas = SaveGameManager.Instance.GetSaveMissionData();
                saveMissionDatas?.Uncomplete(Guid.Parse(tutorialMissionid));

                Play_Internal(bOnline, loadScene, networkFilter);
            }
            else
            {
                CheckTutorial(() =>
                {
                    Play_Internal(bOnline, loadScene, networkFilter);
                }, () =>
                {
                    SaveGameManager.Instance.GetSaveMissionData()?.Complete(Guid.Parse(tutorialMissionid));

                    Play_Internal(bOnline, loadScene, networkFilter);
                });
            }
        }
    }

    // Calls onNoTutorial straight away when the tutorial mission is completed. Otherwise it shows
    // a yes/no prompt built from the error data's localized strings: yes calls onTutorial, and no
    // marks the mission completed and then calls onNoTutorial. If no error data is available,
    // neither callback runs.
    public void CheckTutorial(Action onTutorial, Action onNoTutorial)
    {
        if (!SaveGameManager.Instance.GetSaveMissionData().IsCompleted(new Guid(tutorialMissionid)))
        {
            WobblyNetworkErrorData errorData = PersistentContentManager.Instance.GetErrorData();
            if (errorData)
            {
                UIPromptsCanvas.Instance.ShowGenericPrompt(errorData.doYouWantTutorial.title.GetLocalizedString(),
                    errorData.doYouWantTutorial.description.GetLocalizedString(),
                    new PromptButtonAction(errorData.ui_yes.GetLocalizedString(), () => {
                        onTutorial?.Invoke();
                    }),
                    new PromptButtonAction(errorData.ui_no.GetLocalizedString(), () => {

                        SaveGameManager.Instance.GetSaveMissionData()?.Complete(Guid.Parse(tutorialMissionid));

                        onNoTutorial?.Invoke();
                    }));
            }
        }
        else
        {
            onNoTutorial?.Invoke();
        }
    }
    // Sets the filter before asking for the player cap, then hosts with that cap or starts offline
    // mode; the offline path does not use the cap.
    private void Play_Internal(bool bOnline, LoadScene loadScene, WobblyNetworkFilter networkFilter)
    {
        WobblyNetworkManager.Instance.SetWobblyNetworkFilter(networkFilter);

        int maxPlayers = GetMaxAllowedPlayers(networkFilter);

        if (bOnline)
            WobblyNetworkManager.Instance.HostServer(loadScene, maxPlayers);
        else
            WobblyNetworkManager.Instance.OfflineMode(loadScene);
    }
    #endregion

    #region Network Events
    // Sends the current precision packet to each newly connected peer other than the host's own
    // connection, so late joiners use the host's tick rate at once instead of waiting for the next
    // change.
    private void OnServerPlayerConnected(HawkConnection connection)
    {
        if (networkManager && !connection.Me)
        {
            networkManager.HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)MessageType.PhysicsPrecision, physicsPrecisionPacket.SerializeNonAlloc(), connection);
        }
    }

    // Only messages from the host are handled. A PhysicsPrecision message replaces the stored
    // packet, which UpdateOptimizePhysics reads on the next frame.
    private void OnMessageRecieved(HawkConnection sender, int messageid, ArraySegment<byte> data)
    {
        if (!sender.IsHost)
            return;

        switch (messageid)
        {
            case (byte)MessageType.PhysicsPrecision:
                physicsPrecisionPacket = physicsPrecisionPacket.Deserialize(data);
                break;
        }
    }
    #endregion


    #region AfterProcessSceneEvents
    // Saves all data and shows the loading screen until scenes, network and loading finish. It
    // raises onPreSceneLoaded only for scenes mapped in LoadScene, so unmapped scenes load without
    // that event.
    private void OnPreLoadActiveScene(LoadUnloadSceneData sceneData)
    {
        //when the scene is being loaded first save data - experimental (to see if it will impact performance)
        SaveGameManager.Instance.SaveAll();

        if (UILoadingCanvas.Instance)
        {
            UILoadingCanvas.Instance.ShowLoadingScreenTillScenesNetworkAndLoadingHasFinished(this, true);
        }

        LoadScene loadScene = GetLoadSceneFromLoadUnloadSceneData(sceneData);
        if (loadScene != LoadScene.Invaild)
        {
            onPreSceneLoaded?.Invoke(loadScene);
        }
    }
    // Characters are destroyed before controllers, both with Unity Destroy rather than a networked
    // destroy, since the connection is already gone.
    private void OnNetworkCleanup()
    {
        DestoryAllPlayerCharacters(true);
        DestoryAllPlayerControllers(true);
    }
    // Additive loads return at once. For Single loads it saves, touches the particle manager,
    // unloads unused assets and forces a garbage collection. Settings are applied and
    // onSceneLoaded raised only for scenes mapped in LoadScene.
    private void OnSceneLoaded(LoadUnloadSceneData sceneData)
    {
        if (sceneData.loadMode != LoadSceneMode.Single)
            return;

        //when the scene has loaded first save data - experimental (to see if it will impact performance)
        SaveGameManager.Instance.SaveAll();

        ParticleManager.TouchInstance();

        Resources.UnloadUnusedAssets();

        //GC
        GC.Collect();
        
        LoadScene loadScene = GetLoadSceneFromLoadUnloadSceneData(sceneData);
        if (loadScene != LoadScene.Invaild)
        {
            SaveGameManager.Instance.ApplyAllSettings();
            onSceneLoaded?.Invoke(loadScene);
        }
    }
    #endregion

    #region IngameDebug
    // True while the F5 debug view is on.
    public bool IsDebugShowing()
    {
        return instanceDebug.enabled;
    }
    #endregion

    #region Static
    // Fixed at 4 local players.
    public static int GetMaxAllowedLocalPlayers()
    {
        return 4;
    }

    // Player cap used when hosting: 4 for both Game and Arcade, and 0 for any other filter value.
    private static int GetMaxAllowedPlayers(WobblyNetworkFilter networkFilter)
    {
        switch (networkFilter)
        {
            case WobblyNetworkFilter.Game:
                return GetMaxAllowedPlayers_Game();
            case WobblyNetworkFilter.Arcade:
                return GetMaxAllowedPlayers_Arcade();
        }
        return 0;
    }

    private static int GetMaxAllowedPlayers_Game()
    {
        return 4;
    }

    private static int GetMaxAllowedPlayers_Arcade()
    {
        return 4;
    }
    #endregion

    #region Helpers
    // Reads the saved options through the reference cached in Initialized and falls back to Low
    // when there are no options data.
    public PhysicsPrecisionMode GetPhysicsPrecisionMode()
    {
        return saveGameManager.GetOptionsData()?.physicsPrecision ?? PhysicsPrecisionMode.Low;
    }

    // The host's precision as last received; a client reads this once connected.
    public PhysicsPrecisionMode GetServerPhysicsPrecisionMode()
    {
        return physicsPrecisionPacket.physicsPrecision;
    }
    // Raised from Update with the new size in pixels whenever the screen width or height changes.
    public static event OnScreenSizeChangedEventHandler onScreenSizeChanged;



    public static event OnAssignedPlayerCharacter onAssignedPlayerCharacter;
    public static event OnUnassignedPlayerCharacter onUnassignedPlayerCharacter;

    public static event OnAssignedPlayerController onAssignedPlayerController;
    public static event OnUnassignedPlayerController onUnassignedPlayerController;
    // Raised after a Single scene load of a mapped scene, once its settings are applied.
    public static event Action<LoadScene> onSceneLoaded;
    // Raised before the active scene changes, for mapped scenes only.
    public static event Action<LoadScene> onPreSceneLoaded;
    

    
    
    
    

    #region DELEGATES
    public delegate void OnScreenSizeChangedEventHandler(Vector2 resolution);

    public delegate void OnAssignedPlayerCharacter(PlayerCharacter playerCharacter);

    public delegate void OnUnassignedPlayerCharacter(PlayerCharacter playerCharacter);

    public delegate void OnAssignedPlayerController(PlayerController playerController);

    public delegate void OnUnassignedPlayerController(PlayerController playerController);
    #endregion

    #region const
    // Returns the last whole-number reading from UpdateFPS, which changes at most once per second.
    public int GetFPS()
    {
        return fps;
    }
    #endregion
    // Builds a new request object on every call, which Load relies on to keep its unload request
    // apart from its load request. Invaild and any unlisted value return null.
    public LoadUnloadSceneData GetSceneData(LoadScene loadScene)
    {
        switch (loadScene)
        {
            case LoadScene.MainMenu:
                return new LoadUnloadSceneData(SCENE_MAINMENU, true, LoadSceneMode.Single);
            case LoadScene.WobblyIsland:
                return new LoadUnloadSceneData(SCENE_WOBBLYISLAND, true, LoadSceneMode.Single);
            case LoadScene.Arcade_Lobby:
                return new LoadUnloadSceneData(SCENE_ARCADE_LOBBY, true, LoadSceneMode.Single);
        }
        return null;
    }
    // Reverse of GetSceneData by exact raw path match; a null request or an unknown path gives
    // Invaild.
    public LoadScene GetLoadSceneFromLoadUnloadSceneData(LoadUnloadSceneData sceneData)
    {
        if (sceneData == null) { return LoadScene.Invaild; }

        string path = sceneData.GetPathRaw();
        if (path == SCENE_MAINMENU) { return LoadScene.MainMenu; }
        else if (path == SCENE_WOBBLYISLAND) { return LoadScene.WobblyIsland; }
        else if (path == SCENE_ARCADE_LOBBY) { return LoadScene.Arcade_Lobby; }
        return LoadScene.Invaild;
    }
    
    // Asks the world mission manager, while CheckTutorial asks the save mission data, so the two
    // can be read from different sources.
    public bool IsTutorialCompleted()
    {
        return WorldMissionManager.Instance.IsMissionCompleted(Guid.Parse(tutorialMissionid));
    }

    public InputManager GetInputManager()
    {
        return inputManager;
    }

    // Returns the live list, not a copy, so changes by Assign and Unassign show through it.
    public List<PlayerCharacter> GetPlayerCharacters()
    {
        return activeCharacters;
    }

    public List<PlayerController> GetPlayerControllers()
    {
        return activeControllers;
    }

    // Maps the scene manager's active scene back to LoadScene, giving Invaild for an unmapped
    // scene.
    public LoadScene GetActiveLoadScene()
    {
        return GetLoadSceneFromLoadUnloadSceneData(HawkSceneManager.GetActiveSceneData());
    }

    /// <summary>
    /// Checks if the rewired player is in control of any player controller
    /// and that player controller allow player input
    /// </summary>
    public bool IsPlayerControllerInputEnabled(Player player)
    {
        return IsPlayerControllerInputEnabled(GetPlayerController(player));
    }
    // False for a missing controller or a missing input manager; otherwise the manager's
    // gameplay-input flag.
    public bool IsPlayerControllerInputEnabled(PlayerController playerController)
    {
        if (!playerController)
            return false;

        PlayerControllerInputManager manager = playerController.GetPlayerControllerInputManager();
        return manager && manager.IsGameplayInputEnabled();
    }
    // Null when there is no controller or it has no input manager.
    public Player GetRewiredPlayer(PlayerController playerController)
    {
        if (!playerController)
            return null;

        PlayerControllerInputManager manager = playerController.GetPlayerControllerInputManager();
        if (manager)
            return manager.GetRewiredPlayer();

        return null;
    }

    // Fills and returns the caller's list, or a new one if it is null, after clearing it. It keeps
    // live controllers whose player transform is within the radius, inclusive: with radius 5, a
    // player exactly 5 units away is included. With bLocalOnly only controllers whose IsLocal is
    // true count.
    public List<PlayerController> GetPlayerControllersWithinRadius(Vector3 position, float radius, bool bLocalOnly, List<PlayerController> nearByControllers)
    {
        if (nearByControllers == null)
            nearByControllers = new List<PlayerController>();

        nearByControllers.Clear();

        // This local shadows the field but refers to the same list GetPlayerControllers returns.
        List<PlayerController> activeControllers = GetPlayerControllers();
        for (int i = 0; i < activeControllers.Count; i++)
        {
            if (activeControllers[i])
            {
                if (!bLocalOnly || activeControllers[i].IsLocal())
                {
                    Transform playerTransform = activeControllers[i].GetPlayerTransform();
                    if (playerTransform)
                    {
                        if (Vector3.Distance(position, playerTransform.position) <= radius)
                        {
                            nearByControllers.Add(activeControllers[i]);
                        }
                    }
                }
            }
        }

        return nearByControllers;
    }

    // Same filter as GetPlayerControllersWithinRadius, but it stops at the first match and builds
    // no list.
    public bool HasPlayerControllersWithinRadius(Vector3 position, float radius, bool bLocalOnly)
    {
        List<PlayerController> activeControllers = GetPlayerControllers();
        for (int i = 0; i < activeControllers.Count; i++)
        {
            if (activeControllers[i])
            {
                if (!bLocalOnly || activeControllers[i].IsLocal())
                {
                    Transform playerTransform = activeControllers[i].GetPlayerTransform();
                    if (playerTransform)
                    {
                        if (Vector3.Distance(position, playerTransform.position) <= radius)
                        {
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }

    // Allocates a new list on each call; pass a list to the other overload to reuse one.
    public List<PlayerController> GetPlayerControllersWithinRadius(Vector3 position, float radius, bool bLocalOnly)
    {
        return GetPlayerControllersWithinRadius(position, radius, bLocalOnly, new List<PlayerController>());
    }
    // Walks every controller without stopping, so when several share the Rewired player the last
    // match in list order is returned.
    public PlayerController GetPlayerController(Player player)
    {
        PlayerController controller = null;
        IteratePlayerControllers(x =>
        {
            if (x && x.GetPlayerControllerInputManager() && x.GetPlayerControllerInputManager().GetRewiredPlayer() == player)
                controller = x;
        });
        return controller;
    }

    // As with the Rewired lookup, the last controller with this local id wins.
    public PlayerController GetPlayerControllerByLocalID(int localID)
    {
        PlayerController controller = null;
        IteratePlayerControllers(x =>
        {
            if (x && x.GetLocalPlayerid() == localID)
                controller = x;
        });
        return controller;
    }

    // First entry of the local list, which is the earliest local controller still assigned.
    public PlayerController GetFirstLocalPlayerController()
    {
        List<PlayerController> localControllers = GetLocalPlayerControllers();
        if (localControllers.Count > 0)
            return localControllers[0];

        return null;
    }

    // Selects controllers by network ownership, not by the IsLocal check that fills
    // activeLocalControllers, so the result can differ from GetLocalPlayerControllers.
    public void GetLocalPlayerControllersNonAlloc(List<PlayerController> controllers)
    {
        controllers.Clear();
        for (int i = 0; i < activeControllers.Count; i++)
        {
            if (activeControllers[i].networkObject.IsOwner())
                controllers.Add(activeControllers[i]);
        }
    }
    // Returns the live local list rather than a copy.
    public List<PlayerController> GetLocalPlayerControllers()
    {
        return activeLocalControllers;
    }

    
    

    //kind of hit or miss here...
    public void DestoryAllPlayerCharacters(bool bForce = false)
    {
        // Forced mode uses Unity Destroy on the GameObject; otherwise it asks the network object
        // to destroy itself. Destroyed entries are skipped.
        IteratePlayerCharacters(x => 
        {
            if (x)
            {
                if (bForce)
                {
                    Destroy(x.gameObject);
                }
                else
                {
                    x.networkObject.Destroy();
                }
            }
        });
    }
    // Only controllers that are still alive and are PlayerController instances are visited,
    // through the generic iterator.
    public void DestoryAllPlayerControllers(bool bForce)
    {
        IteratePlayerControllers(x =>
        {
            if (bForce)
            {
                Destroy(x.gameObject);
            }
            else
            {
                x.networkObject.Destroy();
            }
        
        });
    }
    // Network-destroys only characters owned by the given connection.
    public void DestoryAllPlayerCharacters(HawkConnection player)
    {
        IteratePlayerCharacters(x =>
        {
            if (x.networkObject.GetOwner() == player)
            {
                x.networkObject.Destroy();
            }
        });
    }
    // Network-destroys only controllers owned by the given connection.
    public void DestoryAllPlayerControllers(HawkConnection player)
    {
        IteratePlayerControllers(x =>
        {
            if (x.networkObject.GetOwner() == player)
            {
                x.networkObject.Destroy();
            }
        });
    }

    // With a null expression the loop runs but calls nothing.
    public void IterateLocalPlayerControllers(Action<PlayerController> expression)
    {
        List<PlayerController> localControllers = GetLocalPlayerControllers();

        for (int i = 0; i < localControllers.Count; i++)
        {
            if (expression != null)
            {
                expression.Invoke(localControllers[i]);
            }
        }
    }

    // Returns the first controller with the network id, cast with as, so a controller that is not
    // a T gives null.
    public T GetPlayerControllerByNetworkID<T>(uint networkid) where T : PlayerController
    {
        for (int i = 0; i < activeControllers.Count; i++)
        {
            if (activeControllers[i].networkObject.GetNetworkID() == networkid)
            {
                return activeControllers[i] as T;
            }
        }
        return null;
    }
    // Casts every character it visits to T before comparing, so all characters checked before a
    // match must be T or the cast throws.
    public T GetPlayerCharacterByNetworkID<T>(uint networkid) where T : PlayerCharacter
    {
        foreach (PlayerCharacter iPlayer in activeCharacters)
        {
            T player = (T)iPlayer;
            if (player.networkObject.GetNetworkID() == networkid)
            {
                return player;
            }
        }
        return null;
    }
    public PlayerCharacter GetPlayerCharacterByNetworkID(uint networkid)
    {
        return GetPlayerCharacterByNetworkID<PlayerCharacter>(networkid);
    }
    public PlayerController GetPlayerControllerByNetworkID(uint networkid)
    {
        return GetPlayerControllerByNetworkID<PlayerController>(networkid);
    }
    // Matches both the owning connection and the local player id, since one connection can own
    // several local controllers.
    public PlayerController GetPlayerController(HawkConnection connection, int localPlayerid)
    {
        foreach (PlayerController iPlayer in activeControllers)
        {
            if (iPlayer)
            {
                if (iPlayer.networkObject.GetOwner() == connection && iPlayer.GetLocalPlayerid() == localPlayerid)
                {
                    return iPlayer;
                }
            }
        }
        return null;
    }

    // Returns the first owned controller in list order, which with several local players is only
    // one of them.
    [Obsolete]
    public PlayerController GetMyController()
    {
        foreach (PlayerController iPlayer in activeControllers)
        {
            if (iPlayer.networkObject.IsOwner())
            {
                return iPlayer;
            }
        }
        return null;
    }

    public PlayerController GetPlayerController(PlayerCharacter playerCharacter)
    {
        return GetPlayerController<PlayerController>(playerCharacter);
    }
    // Casts each controller to T directly, so the list must hold only T instances up to the match
    // or the cast throws.
    public T GetPlayerController<T>(PlayerCharacter playerCharacter) where T : PlayerController
    {
        foreach (PlayerController iPlayer in activeControllers)
        {
            T player = (T)iPlayer;
            if (player.GetPlayerCharacter() == playerCharacter)
            {
                return player;
            }
        }
        
        return null;
    }

    // Passes every entry, including ones already destroyed, so the expression must check for that.
    public void IteratePlayerCharacters(Action<PlayerCharacter> expression)
    {
        for (int i = 0; i < activeCharacters.Count; i++)
        {
            expression.Invoke(activeCharacters[i]);
        }
    }

    // The as cast plus Unity's bool check skips destroyed controllers and those that are not a T.
    public void IteratePlayerControllers<T>(Action<T> expression) where T : PlayerController
    {
        for (int i = 0; i < activeControllers.Count; i++)
        {
            T controller = activeControllers[i] as T;
            if (controller)
            {
                expression.Invoke(controller);
            }
        }
    }
    public void IteratePlayerControllers(Action<PlayerController> expression)
    {
        IteratePlayerControllers<PlayerController>(expression);
    }

    // Searches the scene only when no live gamemode is cached.
    public BaseGamemode GetGamemode()
    {
        if (!gamemode)
        {
            gamemode = FindObjectOfType<BaseGamemode>();
        }
        return gamemode;
    }

    public T GetGamemode<T>() where T : BaseGamemode
    {
        return GetGamemode() as T;
    }

    #endregion

    // Adds without a duplicate check, so assigning the same character twice lists it twice;
    // Unassign removes one entry per call.
    public void Assign(PlayerCharacter playerCharacter)
    {
        if (playerCharacter)
        {
            activeCharacters.Add(playerCharacter);
            onAssignedPlayerCharacter?.Invoke(playerCharacter);
        }
    }
    public void Unassign(PlayerCharacter playerCharacter)
    {
        if (playerCharacter)
        {
            activeCharacters.Remove(playerCharacter);
            onUnassignedPlayerCharacter?.Invoke(playerCharacter);
        }
    }

    // Registers the controller and, if IsLocal is true at this moment, the local list too, then
    // raises the event. The player count is published even for a null argument. The host stays
    // joinable while the count is below the maximum: with a maximum of 4, three controllers leave
    // it joinable and a fourth closes it.
    public void Assign(PlayerController playerController)
    {
        if (playerController)
        {
            activeControllers.Add(playerController);
            if (playerController.IsLocal())
            {
                activeLocalControllers.Add(playerController);
            }

            onAssignedPlayerController?.Invoke(playerController);
        }

        if (HawkNetworkManager.DefaultInstance)
        {
            HawkNetworkManager.DefaultInstance.SetServerData("playercount", activeControllers.Count.ToString());

            if (HawkNetworkManager.DefaultInstance.IsServer())
            {
                var max = (int)HawkNetworkManager.DefaultInstance.GetMaxPlayerCount();
                HawkNetworkManager.DefaultInstance.SetJoinable(this, activeControllers.Count < max);
            }
        }
    }
    // Mirrors Assign. The local list is updated only if IsLocal is still true now, and on the
    // host, dropping below the maximum makes the server joinable again.
    public void Unassign(PlayerController playerController)
    {
        if (playerController)
        {
            activeControllers.Remove(playerController);
            if (playerController.IsLocal())
            {
                activeLocalControllers.Remove(playerController);
            }

            onUnassignedPlayerController?.Invoke(playerController);
        }

        if (HawkNetworkManager.DefaultInstance)
        {
            HawkNetworkManager.DefaultInstance.SetServerData("playercount", activeControllers.Count.ToString());

            if (HawkNetworkManager.DefaultInstance.IsServer())
            {
                var max = (int)HawkNetworkManager.DefaultInstance.GetMaxPlayerCount();
                HawkNetworkManager.DefaultInstance.SetJoinable(this, activeControllers.Count < max);
            }
        }
    }

    #region Custom Coroutines
    // Waits 0.3 seconds of scaled time after the load completes, unloads unused assets, then runs
    // the caller's callback with the same scene data.
    private IEnumerator<object> InvokeDelayOnSceneLoaded(LoadUnloadSceneData sceneData, Action<LoadUnloadSceneData> onSceneLoaded)
    {
        //give a delay for scene to complete loading ;)
        yield return new WaitForSeconds(0.3f);

        //call unused assets at this point
        Resources.UnloadUnusedAssets();

        //invoke the callback for scripts to do their internal stuff after the delay
        onSceneLoaded?.Invoke(sceneData);
    }
    #endregion

    // Exposes the static flag; no code shown sets it, so it reads false.
    public static bool isBuidlingContent
    {
        get
        {
            return bIsBuildingContentEditor;
        }
    }
}
