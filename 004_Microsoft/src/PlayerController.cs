/*
 * Drives one networked player: the server spawns and removes its character and free camera, tracks
 * respawn systems and permission handles, and mirrors name, camera focus, transform and respawn
 * state to clients through the RPC ids registered in RegisterRPCs. On the owning peer it builds
 * the gameplay camera, minimap camera and per-player UI, loads save and settings data for its
 * local player id, and sends persistent data back to the server. Several client handlers drop
 * messages whose timestep or send number is not newer than the last one applied. Network ids are
 * resolved by wait-until-available coroutines.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.AddressableAssets;
using HawkNetworking;
using UnityEngine.Localization;
using ModWobblyLife;

/// <summary>
/// Unity adds the seven listed helper components with this one and stops them from being removed.
/// PlayerControllerInteractor, PlayerControllerEmployment and PlayerControllerPet are not listed,
/// so Awake can leave them null, and the code that uses them checks first.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerControllerInputManager))]
[RequireComponent(typeof(PlayerControllerUnlocker))]
[RequireComponent(typeof(PlayerControllerInputHint))]
[RequireComponent(typeof(PlayerControllerUI))]
[RequireComponent(typeof(PlayerControllerSettings))]
[RequireComponent(typeof(PlayerControllerSpectate))]
[RequireComponent(typeof(PlayerControllerWaypoint))]
public class PlayerController : HawkNetworkBehaviour
{
    #region Local_Fields

    /*
     * 
     * RPCS:
     * 
     *  RPC_CLIENT_<RPCMethod> = Defined on the client as something you want to do on the client.
        RPC_SERVER_<RPCMethod> = Defined on the server as something you want to do on the server
     * 
     * 
     */

    // LOCAL RPCS
    private byte RPC_SERVER_RESPAWN_PLAYER_CHARACTER;
    /// <summary>
    /// Each of these holds the byte id that RegisterRPCs gets back from RegisterRPC. SendRPC needs
    /// that id, so none of these RPCs can be sent before RegisterRPCs has run.
    /// </summary>
    byte RPC_CLIENT_FOCUS_CAMERA;
    byte RPC_CLIENT_NAME_UPDATE;
    byte RPC_CLIENT_GAME_STATE_READY;
    byte RPC_CLIENT_UPDATE_PLAYER_TRANSFORM;
    byte RPC_SERVER_ON_FREE_CAM_SELECT;
    byte RPC_SERVER_SEND_PERSISTENT_DATA;
    byte RPC_CLIENT_PLAYER_CHARACTER_SPAWNED;
    byte RPC_CLIENT_PLAYER_CHARACER_DESTROYED;
    byte RPC_CLIENT_ON_FREE_CAM_SELECT;
    byte RPC_CLIENT_REQUEST_LOAD_SAVE;
    byte RPC_CLIENT_ON_SERVER_PERSISTENT_DATA_LOADED;
    byte RPC_SERVER_SET_ALLOWED_PLAYER_CHARACTER;
    byte RPC_CLIENT_SET_RESPAWN_SYSTEM;
    byte RPC_CLIENT_SET_LOCAL_PLAYER_ID;
    byte RPC_CLIENT_SET_CAMERA_SHAKE;
    byte RPC_CLIENT_UPDATE_OWNER_CLOTHES;
    byte RPC_CLIENT_SET_HAS_PLAYER_LOADED;
    byte RPC_CLIENT_SET_ALLOWED_TO_RESPAWN;

    /// <summary>
    /// If this is left unset in the inspector, Awake fills it from PersistentContentManager.
    /// ServerSpawnPlayerCharacter falls back to it when it is passed a null prefab.
    /// </summary>
    [SerializeField] private PlayerCharacter playerCharacterPrefab;

    protected PlayerControllerInteractor controllerInteractor;
    protected PlayerControllerInputManager controllerInputManager;
    protected PlayerControllerUnlocker controllerUnlocker;
    protected PlayerControllerEmployment controllerEmployment;
    protected PlayerControllerInputHint controllerInputHint;
    protected PlayerControllerPet controllerPet;
    protected PlayerControllerUI controllerUI;
    protected PlayerControllerSettings controllerSettings;
    protected PlayerControllerSpectate controllerSpectate;
    protected PlayerControllerWaypoint controllerWaypoint;

    /// <summary>
    /// Handles of pending wait-until-available coroutines. A newer RPC of the same kind uses them
    /// to stop the older wait before it can resolve and overwrite fresher state.
    /// </summary>
    private Coroutine attemptSetPlayerTransformCoroutine;
    private Coroutine attemptFocusCameraTargetCoroutine;
    private Coroutine attemptFindFreeCameraCoroutine;
    private Coroutine attemptFindPlayerCharacterCoroutine;

    protected PlayerCharacter playerCharacter;

    /// <summary>
    /// This is the players transform, that is the target to all received CameraFocus
    /// </summary>
    protected Transform playerTransform;

    /// <summary>
    /// This is the free camera
    /// </summary>
    protected FreeCamera freeCamera;

    /// <summary>
    /// This is true if the server is currently spawning a free camera
    /// </summary>
    private bool bFreeCameraCreation;

    /// <summary>
    /// This is the player based UI that contains all UI that is only for this client.
    /// </summary>
    protected PlayerBasedUI playerBasedUI;

    /// <summary>
    /// This is the base game camera that will be created once the network object is the owner. All client-side only effects are managed by this camera
    /// </summary>
    protected GameplayCamera gameplayCamera;
    /// <summary>
    /// Set once the owner asks for a gameplay camera. Nothing in this class clears it, so regaining
    /// ownership later does not start a second creation request.
    /// </summary>
    protected bool bRequestedCameraCreation;

    /// <summary>
    /// Once this client has recieved save data it will be set here
    /// </summary>
    protected SavePlayerPersistentData playerPersistentData;
    /// <summary>
    /// Settings loaded for the selected save slot on the owner. Only OnLoadedSaveSettingsData sets
    /// it, and this class never sends it to the server.
    /// </summary>
    protected SavePlayerSettingsData playerSettingsData;

    // The active game state
    protected BaseGameState gameState;

    /// <summary>
    /// The respawn system that will be used when respawning
    /// </summary>
    protected RespawnSystem respawnSystem;
    /// <summary>
    /// Server-only stack of respawn systems added through AddRespawnSystem. When the active one is
    /// removed, the last remaining entry becomes active again.
    /// </summary>
    private List<RespawnSystem> serverRespawnSystems = new List<RespawnSystem>();

    /// <summary>
    /// The name of this player controller. Most common approach is players naming this themselves. Or you could set this to JoinedSteamFriend if you have a working System for that.
    /// </summary>
    protected string playerName;

    /// <summary>
    /// Whether this client has recieved its save or not
    /// </summary>
    protected bool bHasRecievedSave;
    /// <summary>
    /// Gate for applying saved clothes automatically. ServerLoadSavedClothesOnActivePlayer ignores
    /// it only when it is called with bForced.
    /// </summary>
    protected bool bAllowedSavedClothes = true;

    /// <summary>
    /// Whether this controller is allowed to spawn a player character
    /// </summary>
    protected bool bAllowedPlayerCharacter = true;

    /// <summary>
    /// The local player id for this player controller. If value is 0, then this PlayerController is the main/original player controller. Values over 0 indicate local split screen players. Will always be the same on Server and Clients.
    /// </summary>
    protected int localPlayerid;

    /// <summary>
    /// Whether is allowed to respawn. This does not include player is sleeping which will always return false
    /// </summary>
    private bool bAllowedToRespawn = true;
    /// <summary>
    /// The server's verdict on respawning. On the owner it is written by ClientSetAllowedToRespawn;
    /// on the server it is written directly by SetAllowedToRespawn. IsAllowedToRespawn needs both
    /// this flag and bAllowedToRespawn to be true.
    /// </summary>
    private bool bServerAllowedToRespawn = true;

    /// <summary>
    /// The focus being applied and the one it replaced. SetOwnerCameraFocusPrevious uses the
    /// replaced one to return, for example, from the free camera to the character.
    /// </summary>
    protected CameraFocus currentCameraFocus;
    protected CameraFocus previousCameraFocus;
    /// <summary>
    /// Highest focus send number the owner has applied. ClientFocusCamera drops any number that is
    /// not larger; it pairs with serverChangeCameraSendID on the server.
    /// </summary>
    private uint clientCameraFocusID;

    protected MinimapIcon minimapIcon;
    protected Sprite defaultMinimapIcon;
    protected MinimapCamera minimapCamera;
    /// <summary>
    /// Set before MinimapCamera.CreateMinimapCamera is called, so a second ownership callback
    /// arriving before the camera does not request another one.
    /// </summary>
    private bool bRequestedMinimapCameraCreation;

    /// <summary>
    /// True only when Awake found an active MinimapIconRenderer. Without it, the minimap
    /// visibility, disable and lock methods return early and no minimap camera is requested.
    /// </summary>
    protected bool bMinimapSupported;

    protected int playerSaveSelectedSlot;
    protected MinimapIconMapInfo iconMapInfo = new MinimapIconMapInfo();
    /// <summary>
    /// Permission handles: any object added to allowRespawningHandles blocks respawning until that
    /// same object is removed. The local list feeds only IsAllowedToRespawnLocal and is never sent.
    /// List.Add keeps duplicates, so a handle added twice must be removed twice.
    /// </summary>
    private List<object> allowRespawningHandles = new List<object>();
    private List<object> allowRespawningHandlesLocal = new List<object>();

    /// <summary>
    /// The same handle scheme for hiding the minimap and for blocking the free camera. While
    /// disableFreeCameraHandles is non-empty, ClientFreeCameraSelectPressed returns without sending
    /// anything.
    /// </summary>
    private List<object> minimapDisabledHandles = new List<object>();
    private List<object> disableFreeCameraHandles = new List<object>();

    protected ModPlayerController modController;

    /// <summary>
    /// Set once, by ClientSetHasPlayerLoaded, and never cleared in this class.
    /// </summary>
    private bool bHasPlayerLoaded;
    /// <summary>
    /// Last timesteps applied by the matching client RPC handlers. A message stamped older than the
    /// stored value is dropped, so late delivery cannot roll state back.
    /// </summary>
    private ulong lastSetAllowedRespawnTimestamp;
    private ulong lastNameTimestamp;
    private ulong playerCharacterSpawnedTimestep;
    private ulong playerTransformTimestep;
    private ulong setRespawnSystemTimestep;

    private bool bServerAllowedCustomsClothingAbilities = true;
    /// <summary>
    /// Incremented before each server focus RPC so the owner can order them. It starts at 0, so the
    /// first send carries 1 and passes the owner's initial check against 0.
    /// </summary>
    private uint serverChangeCameraSendID;

    #endregion

    #region Events

    /// <summary>
    /// Called on server when player has spawned a player character
    /// </summary>
    public event System.Action<PlayerController, PlayerCharacter> onServerPlayerSpawned;

    /// <summary>
    /// Called on server when player has died. Called before PlayerCharacter has been destroyed.
    /// </summary>
    public event System.Action<PlayerController, PlayerCharacter> onServerPlayerDied;

    /// <summary>
    /// Called on server when persistent data has been loaded from disk
    /// </summary>
    public event System.Action<PlayerController, SavePlayerPersistentData> onServerPersistentDataLoaded;

    /// <summary>
    /// Called on local when persistent data has been loaded locally
    /// </summary>
    public event System.Action<PlayerController, SavePlayerPersistentData> onPersistentDataLoaded;

    /// <summary>
    /// Called on local when settings data has been loaded locally
    /// </summary>
    public event System.Action<SavePlayerSettingsData> onSettingsDataLoaded;

    /// <summary>
    /// Called on local when PlayerBasedUI has been assigned
    /// </summary>
    public event System.Action<PlayerBasedUI> onPlayerBasedUIAssigned;

    /// <summary>
    /// Called on local when gameplay camera has been created
    /// </summary>
    public event System.Action<PlayerController, GameplayCamera> onGameplayCameraCreated;

    /// <summary>
    /// Called on local and server when the local player id is assigned
    /// </summary>
    public event System.Action<PlayerController, int> onLocalPlayeridAssigned;

    /// <summary>
    /// Called on server when a player character is destroyed for this player controller
    /// </summary>
    public event System.Action<PlayerController, PlayerCharacter> onServerPlayerDestroyed;

    /// <summary>
    /// Called on local when a player character has spawned for this player controller
    /// </summary>
    public event System.Action<PlayerController, PlayerCharacter> onPlayerSpawned;

    /// <summary>
    /// Called on local when a player character is destroyed for this player controller
    /// </summary>
    public event System.Action<PlayerController, PlayerCharacter> onPlayerDestroyed;

    /// <summary>
    /// Called on local when a player characters IsSleeping returns a different value (Useful for waiting and sleeping like UIEffectsCanvas)
    /// </summary>
    public event System.Action<PlayerController, bool> onPlayerSleepingChanged;

    public event System.Action<PlayerController, bool, CharacterBedMode> onPlayerIsInBedChanged;

    /// <summary>
    /// Called on local when this controllers selected slot changes. Probably only triggered when a controller is created for local player one at start. Slot zero is always player ones ZERO slot
    /// </summary>
    public event System.Action<PlayerController, int> onLocalPlayerSaveSelectedSlotChanged;

    /// <summary>
    /// Called on local and server when the player controller name is updated.
    /// </summary>
    public event System.Action<PlayerController, string> onPlayerNameUpdated;

    /// <summary>
    /// Called on local and server when the player transform has changed.
    /// </summary>
    public event System.Action<PlayerController, Transform> onPlayerTransformChanged;

    /// <summary>
    /// Called on server locally when the client has Initialized this controller loading, or the server has just initialized this controller
    /// </summary>
    public event System.Action<PlayerController> onPlayerHasLoaded;

    /// <summary>
    /// Called on local and server When the CameraFocus on this player has changed
    /// </summary>
    public event System.Action<PlayerController, CameraFocus> onCameraFocusChanged;

    /// <summary>
    /// Called on local when free camera has spawned
    /// </summary>
    public event System.Action<PlayerController, FreeCamera> onFreeCameraSpawned;

    /// <summary>
    /// Called on local when free camera has been destroyed
    /// </summary>
    public event System.Action<PlayerController, FreeCamera> onFreeCameraDestroyed;

    #endregion

    #region MonoBehaviour

    protected override void Awake()
    {
        base.Awake();

        // FindObjectOfType returns null when nothing is found, and Unity's implicit object-to-bool
        // conversion turns that into false.
        bMinimapSupported = FindObjectOfType<MinimapIconRenderer>();

        //default player
        if(!playerCharacterPrefab)
        {
            playerCharacterPrefab = PersistentContentManager.Instance.GetDefaultPlayerCharacterPrefab();
        }

        controllerInteractor = GetComponent<PlayerControllerInteractor>();
        controllerInputManager = GetComponent<PlayerControllerInputManager>();
        controllerUnlocker = GetComponent<PlayerControllerUnlocker>();
        controllerEmployment = GetComponent<PlayerControllerEmployment>();
        controllerInputHint = GetComponent<PlayerControllerInputHint>();
        controllerPet = GetComponent<PlayerControllerPet>();
        controllerUI = GetComponent<PlayerControllerUI>();
        controllerSettings = GetComponent<PlayerControllerSettings>();
        controllerSpectate = GetComponent<PlayerControllerSpectate>();
        controllerWaypoint = GetComponent<PlayerControllerWaypoint>();

        minimapIcon = GetComponent<MinimapIcon>();
        if (minimapIcon)
        {
            // The icon is set to order id -1 and marked always dirty, then given the localized
            // description. The sprite it starts with is kept as defaultMinimapIcon so that
            // ResetMinimapIcon and SetDefaultMinimapIcon can restore it.
            minimapIcon.SetOrderid(-1);

            LocalizedString description = new LocalizedString("Minimap", "AWobbly_Description_MinimapIconMapInfoData");
            iconMapInfo.SetDescription(description);
            minimapIcon.SetOverrideInfoData(iconMapInfo);
            defaultMinimapIcon = minimapIcon.GetIconSprite();
            minimapIcon.SetAlwaysDirty(true);
        }

        // Keeps the gameplay camera's local id in step with SetLocalPlayerid.
        // OnGameplayCameraCreated also applies the current id, which covers a camera that arrives
        // after the id was set.
        onLocalPlayeridAssigned += OnGameplayCameraLocalIDChanged;
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_SERVER_RESPAWN_PLAYER_CHARACTER = networkObject.RegisterRPC(ServerRespawnPlayerCharacter);
        RPC_CLIENT_FOCUS_CAMERA = networkObject.RegisterRPC(ClientFocusCamera);
        RPC_CLIENT_NAME_UPDATE = networkObject.RegisterRPC(ClientUpdateName);
        RPC_CLIENT_GAME_STATE_READY = networkObject.RegisterRPC(ClientGameStateReady);
        // ClientUpdatePlayerTransform, ClientPlayerCharacterSpawned and ClientRequestLoadSave are
        // registered with RPCValidateMask.None. The first two rely on their timestep checks; the
        // last checks info.sender.IsHost itself.
        RPC_CLIENT_UPDATE_PLAYER_TRANSFORM = networkObject.RegisterRPC(ClientUpdatePlayerTransform, RPCValidateMask.None);
        RPC_SERVER_ON_FREE_CAM_SELECT = networkObject.RegisterRPC(ServerOnFreeCamSelect);
        RPC_SERVER_SEND_PERSISTENT_DATA = networkObject.RegisterRPC(ServerSendPersistentData);
        RPC_CLIENT_PLAYER_CHARACTER_SPAWNED = networkObject.RegisterRPC(ClientPlayerCharacterSpawned, RPCValidateMask.None);
        RPC_CLIENT_ON_FREE_CAM_SELECT = networkObject.RegisterRPC(ClientOnFreeCamSelect);
        RPC_CLIENT_REQUEST_LOAD_SAVE = networkObject.RegisterRPC(ClientRequestLoadSave, RPCValidateMask.None);
        RPC_CLIENT_ON_SERVER_PERSISTENT_DATA_LOADED = networkObject.RegisterRPC(ClientOnServerPersistentDataLoaded);
        RPC_SERVER_SET_ALLOWED_PLAYER_CHARACTER = networkObject.RegisterRPC(ServerSetAllowedPlayerCharacter);
        RPC_CLIENT_SET_RESPAWN_SYSTEM = networkObject.RegisterRPC(ClientSetRespawnSystem);
        RPC_CLIENT_SET_LOCAL_PLAYER_ID = networkObject.RegisterRPC(ClientSetLocalPlayerID);
        RPC_CLIENT_SET_CAMERA_SHAKE = networkObject.RegisterRPC(ClientSetCameraShake);
        RPC_CLIENT_UPDATE_OWNER_CLOTHES = networkObject.RegisterRPC(ClientUpdateOwnerClothes);
        RPC_CLIENT_PLAYER_CHARACER_DESTROYED = networkObject.RegisterRPC(ClientPlayerCharacterDestroyed);
        // The only handler registered with the Owner and Server validate flags. NetworkPost's
        // owner send and the server's re-broadcast in ClientSetHasPlayerLoaded both go through it.
        RPC_CLIENT_SET_HAS_PLAYER_LOADED = networkObject.RegisterRPC(ClientSetHasPlayerLoaded, RPCValidateMask.Owner | RPCValidateMask.Server);
        RPC_CLIENT_SET_ALLOWED_TO_RESPAWN = networkObject.RegisterRPC(ClientSetAllowedToRespawn);
    }

    protected override void OnAwaitedObjectRecieved(HawkNetworkBehaviour networkBehaviour)
    {
        base.OnAwaitedObjectRecieved(networkBehaviour);

        // The mod-side companion is looked up on the awaited behaviour. NetworkStart and OnDestroy
        // use it only when it was found.
        modController = networkBehaviour.GetComponent<ModPlayerController>();
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Call back on destroy
        networkObject.onDestroy.AddCallback(x =>
        {
            if (modController)
                modController.modNetworkObject.Destroy();
        });

        if (modController)
            modController.AssignPlayerController(this);

        // Ownership changes drive creation and teardown of the owner-only gameplay camera, minimap
        // camera and UI in OnOwnershipChanged.
        networkObject.ownershipChanged.AddCallback(OnOwnershipChanged);

        if (networkObject.IsServer())
        {
            // The server seeds the name from the owning connection. SetServerPlayerName stores it,
            // sends it to the other peers and applies it locally.
            SetServerPlayerName(networkObject.GetOwner().Name);
        }
    }

    protected override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        // The owner tells the server it has finished starting. ClientSetHasPlayerLoaded then marks
        // the controller loaded on the server and raises onPlayerHasLoaded.
        if (networkObject.IsOwner())
            networkObject.SendRPC(RPC_CLIENT_SET_HAS_PLAYER_LOADED, RPCRecievers.Server);

        UnitySingleton<GameInstance>.Instance.Assign(this);
    }

    /// <summary>
    /// Empty hooks for subclasses. The base bodies are empty, so an override loses nothing by not
    /// calling base.
    /// </summary>
    protected virtual void Update()
    {

    }

    protected virtual void FixedUpdate()
    {
        
    }
    /// <summary>
    /// Cannot be called by client, will automatically be called by owner. 
    /// </summary>
    /// <param name="localPlayerid">The localPlayerid that has requested a save load</param>
    protected virtual void LoadSaveData(int localPlayerid)
    {
        // Steps run in order: pick the slot for this local id, raise the slot event, apply
        // persistent data (which also forwards it to the server), apply settings, then let
        // WorldMissionManager complete earlier missions. A slot with no saved data or settings
        // just skips that step.
        playerSaveSelectedSlot = LocalPlayerManager.GetPlayerSelectedSlot(localPlayerid);
        onLocalPlayerSaveSelectedSlotChanged?.Invoke(this, playerSaveSelectedSlot);

        SavePlayerPersistentData playerPersistentData = SaveGameManager.Instance.GetPlayerPersistentData(playerSaveSelectedSlot);
        if (playerPersistentData != null)
            OnLoadedSaveData(playerPersistentData);

        SavePlayerSettingsData playerSettingsData = SaveGameManager.Instance.GetPlayerSettingsData(playerSaveSelectedSlot);
        if (playerSettingsData != null)
            OnLoadedSaveSettingsData(playerSettingsData);

        if (UnitySingleton<WorldMissionManager>.Instance)
        {
            UnitySingleton<WorldMissionManager>.Instance.CompletePreviousMissions();
        }
    }

    private void OnLoadedSaveSettingsData(SavePlayerSettingsData playerSettingsData)
    {
        this.playerSettingsData = playerSettingsData;
        onSettingsDataLoaded?.Invoke(playerSettingsData);
    }

    protected virtual void OnLoadedSaveData(SavePlayerPersistentData playerPersistentData)
    {
        this.playerPersistentData = playerPersistentData;
        // The data is forwarded to the server before listeners run. ClientSendPersistentData only
        // sends when this peer owns the controller.
        ClientSendPersistentData(playerPersistentData);

        // A remote owner marks itself as having the save here. On the host, the flag is set
        // instead in OnServerLoadedSaveData when ServerSendPersistentData handles the host's own
        // send.
        if (!networkObject.IsServer() && networkObject.IsOwner())
        {
            bHasRecievedSave = true;
        }

        onPersistentDataLoaded?.Invoke(this, playerPersistentData);
    }

    /// <summary>
    /// Applies CurrentClothes from the stored save to the live character on the server. Null data,
    /// a null character or a non-server caller makes it return. bForced skips only the
    /// saved-clothes permission check and the received-save check.
    /// </summary>
    public void ServerLoadSavedClothesOnActivePlayer(bool bForced = false)
    {
        if (playerPersistentData == null || playerCharacter == null)
            return;

        if (networkObject == null || !networkObject.IsServer())
            return;

        if (!bForced)
        {
            if (!IsAllowedSavedClothes() || !HasRecievedSave())
                return;
        }

        CharacterCustomize customize = playerCharacter.GetPlayerCharacterCustomize();
        if (customize)
        {
            customize.SetClothesData(playerPersistentData.CurrentClothes);
        }
    }

    /// <summary>
    /// Same guards as the overload above. It passes selectionType to CharacterCustomize along with
    /// the saved clothes.
    /// </summary>
    public void ServerLoadSavedClothesOnActivePlayer(ClothingSelectionType selectionType, bool bForced = false)
    {
        if (playerPersistentData == null || playerCharacter == null)
            return;

        if (networkObject == null || !networkObject.IsServer())
            return;

        if (!bForced)
        {
            if (!IsAllowedSavedClothes() || !HasRecievedSave())
                return;
        }

        CharacterCustomize customize = playerCharacter.GetPlayerCharacterCustomize();
        if (customize)
        {
            customize.SetClothesData(selectionType, playerPersistentData.CurrentClothes);
        }
    }

    /// <summary>
    /// Spawns the player character for this player. Can only be called by server.
    /// </summary>
    /// <param name="playerCharacterPrefab">The player character prefab to use, set to null to set default</param>
    /// <param name="bOwnerFocus">Whether to focus the camera on the newly spawned object</param>
    public void ServerSpawnPlayerCharacter(PlayerCharacter playerCharacterPrefab, System.Action<PlayerCharacter> onSpawned = null, Vector3? position = null, Quaternion? rotation = null, bool bOwnerFocus = true, uint? awaitNetworkid = null)
    {
        if(!playerCharacterPrefab)
        {
            playerCharacterPrefab = this.playerCharacterPrefab;
        }

        // A client caller, or a controller whose player character is disallowed, gets onSpawned
        // invoked with null and no spawn happens. The prefab fallback above runs before this
        // check.
        if (!networkObject.IsServer() || !IsAllowedPlayerCharacter())
        {
            onSpawned?.Invoke(null);
            return;
        }

        // An existing character is replaced. Any entered action is force-exited first, then the
        // old body is vanished, not killed.
        if (this.playerCharacter)
        {
            if(controllerInteractor && controllerInteractor.HasEnteredAction())
            {
                controllerInteractor.ForceRequestExit();
            }
            ServerDestoryPlayerCharacter(false, true);
        }

        // The character is created asynchronously and owned by this controller's owner. If the
        // created object is not a PlayerCharacter, the setup is skipped and onSpawned is invoked
        // with null.
        HawkNetworkManager.DefaultInstance.InstantiateNetworkPrefab(playerCharacterPrefab.gameObject, x =>
        {
            playerCharacter = x as PlayerCharacter;
            if (playerCharacter)
            {
                if (position != null)
                {
                    playerCharacter.SetPlayerPosition(position.Value);
                }

                if (rotation != null)
                {
                    playerCharacter.SetPlayerRotation(rotation.Value);
                }

                // On the server, SetPlayerTransform also broadcasts the new transform to clients,
                // so clients learn it here without a separate call.
                SetPlayerTransform(playerCharacter.GetPlayerTransform());

                WorldDynamicObject worldDynamicObject = playerCharacter.GetComponent<WorldDynamicObject>();
                if (worldDynamicObject)
                {
                    worldDynamicObject.SetAllowedSceneChanged(false);
                }

                // A live free camera is torn down first. ServerDestoryFreeCamera restores the
                // previous focus, and the focus set below then replaces it when bOwnerFocus is
                // true.
                if (freeCamera)
                    ServerDestoryFreeCamera();

                if (bOwnerFocus)
                {
                    CameraFocus cameraFocus = playerCharacter.GetCameraFocus();
                    SetOwnerCameraFocus(cameraFocus);
                }

                CharacterCustomize customize = playerCharacter.GetPlayerCharacterCustomize();
                if (customize)
                {
                    // The stored customs permission is reapplied to each new character, so a value
                    // set earlier with ServerSetAllowedCustomClothingAbilities still holds after a
                    // respawn.
                    customize.ServerSetAllowCustoms(this, bServerAllowedCustomsClothingAbilities);
                }

                // Order: public event, then virtual hook, then AssignPlayerController, then saved
                // clothes. Subscribers to onServerPlayerSpawned run before this method calls
                // AssignPlayerController on the character.
                onServerPlayerSpawned?.Invoke(this, playerCharacter);

                OnServerPlayerSpawned(playerCharacter);

                playerCharacter.AssignPlayerController(this);


                ServerLoadSavedClothesOnActivePlayer();

                // Clients get the character's network id with the current timestep.
                // ClientPlayerCharacterSpawned drops any copy that is not newer than the last one
                // it applied.
                networkObject.SendRPC(RPC_CLIENT_PLAYER_CHARACTER_SPAWNED, true, RPCRecievers.AllBuffered, HawkNetworkManager.DefaultInstance.GetTimestep(), playerCharacter.networkObject.GetNetworkID());
            }

            onSpawned?.Invoke(playerCharacter);
        }, null, null, networkObject.GetOwner(), false, null, awaitNetworkid);
    }

    /// <summary>
    /// Server destroys the current player character.
    /// </summary>
    /// <param name="bInvokeKillEvent">Whether to invoek the kill event on the player character</param>
    public void ServerDestoryPlayerCharacter(bool bInvokeKillEvent = false, bool bVanish = false)
    {
        if (!playerCharacter || !networkObject.IsServer())
            return;

        if (playerCharacter.networkObject != null)
        {
            // The field is cleared before Kill and destroy, so anything that reacts during them no
            // longer sees this body as the current character.
            PlayerCharacter playerCharacter = this.playerCharacter;
            this.playerCharacter = null;

            if (bInvokeKillEvent)
                playerCharacter.Kill(0.3f);

            if (bVanish)
            {
                // With bVanish, VanishComponent removes the body. Otherwise the body is hidden at
                // once and its network object is destroyed one second later.
                VanishComponent.VanishAndDestroy(playerCharacter.gameObject);
            }
            else
            {
                VanishComponent.SetVisible(playerCharacter.gameObject, false);
                playerCharacter.networkObject.Destroy(1f);
            }

            // Clients receive only the network id and look the character up through GameInstance
            // in ClientPlayerCharacterDestroyed.
            networkObject.SendRPC(RPC_CLIENT_PLAYER_CHARACER_DESTROYED, RPCRecievers.All, playerCharacter.networkObject.GetNetworkID());

            onServerPlayerDestroyed?.Invoke(this, playerCharacter);
        }
    }

    private void ServerSpawnFreeCamera()
    {
        if (!networkObject.IsServer() || freeCamera)
            return;

        // bFreeCameraCreation covers the gap between the spawn request and
        // OnServerSpawnFreeCamera, so repeated toggles during that gap do not spawn a second
        // camera.
        if (bFreeCameraCreation)
            return;

        bFreeCameraCreation = true;
        // The camera starts at the player transform's position and rotation when there is one;
        // otherwise no position or rotation is given. Both branches end in
        // OnServerSpawnFreeCamera.
        if(playerTransform)
            NetworkPrefab.SpawnNetworkPrefab("Game/Prefabs/Camera/FreeCamera.prefab", x =>
            {

                FreeCamera freeCamera = x as FreeCamera;
                OnServerSpawnFreeCamera(freeCamera);

            }, playerTransform.position, playerTransform.rotation, networkObject.GetOwner(), true, false, false, true);

        else
            NetworkPrefab.SpawnNetworkPrefab("Game/Prefabs/Camera/FreeCamera.prefab", x =>
            {

                FreeCamera freeCamera = x as FreeCamera;
                OnServerSpawnFreeCamera(freeCamera);

            }, null, null, networkObject.GetOwner(), true, false, false, true);
    }

    private void OnServerSpawnFreeCamera(FreeCamera freeCamera)
    {
        // The pending flag is cleared first, so a later toggle can spawn again once this camera is
        // gone.
        bFreeCameraCreation = false;
        this.freeCamera = freeCamera;
        freeCamera.AssignPlayerController(this);
        // The owner is told the camera's network id and resolves it in ClientOnFreeCamSelect. The
        // server also disables player-transform input and focuses the camera, which stores the old
        // focus as previous.
        networkObject.SendRPC(RPC_CLIENT_ON_FREE_CAM_SELECT, RPCRecievers.Owner, true, freeCamera.networkObject.GetNetworkID());

        if (controllerInputManager)
            controllerInputManager.DisablePlayerTransformInput(freeCamera);

        CameraFocus cameraFocus = freeCamera.GetComponent<CameraFocus>();
        if (cameraFocus)
            SetOwnerCameraFocus(cameraFocus);
    }

    /// <summary>
    /// Server destroys the current free camera object spawned (If any)
    /// </summary>
    public void ServerDestoryFreeCamera()
    {
        if (!freeCamera || !networkObject.IsServer())
            return;

        // Destruction is delayed by 0.2 seconds, but the object is deactivated at once. The
        // network id for the RPC below is read before the field is cleared.
        freeCamera.networkObject.Destroy(0.2f);
        freeCamera.gameObject.SetActive(false);

        if (controllerInputManager)
            controllerInputManager.EnablePlayerTransformInput(freeCamera);

        // When the flag is false, the owner's handler reads only the flag, so the trailing id is
        // not used there.
        networkObject.SendRPC(RPC_CLIENT_ON_FREE_CAM_SELECT, RPCRecievers.Owner, false, freeCamera.networkObject.GetNetworkID());

        freeCamera = null;

        // Returns to the focus that was current before the free camera took over. If there is
        // none, SetOwnerCameraFocusPrevious logs an error and falls back to the character.
        SetOwnerCameraFocusPrevious();
    }

    protected override void OnDestroy()
    {
        // Cleanup order: mod object, GameInstance registration, the server-owned character and
        // free camera, then the owner-only gameplay camera, UI and minimap camera. The UI instance
        // came from Addressables, so it is released through Addressables instead of being
        // destroyed.
        base.OnDestroy();

        if (modController)
            modController.modNetworkObject.Destroy();

        if (UnitySingleton<GameInstance>.InstanceExists)
            UnitySingleton<GameInstance>.Instance.Unassign(this);

        //server destroys the players created objects
        if (networkObject != null && networkObject.IsServer())
        {
            // Called with no kill event and no vanish, so the character is hidden and destroyed
            // one second later.
            ServerDestoryPlayerCharacter();
            ServerDestoryFreeCamera();
        }

        if (gameplayCamera)
        {
            Destroy(gameplayCamera.gameObject);
            gameplayCamera = null;
        }

        if (playerBasedUI)
        {
            Addressables.ReleaseInstance(playerBasedUI.gameObject);
        }

        if (minimapCamera)
        {
            Destroy(minimapCamera.gameObject);
        }
    }

    #endregion

    /// <summary>
    /// Connects the minimap camera's render texture to the UI minimap and does nothing until both
    /// exist. OnMinimapCameraCreated and OnPlayerBasedUIAssigned both call it, so whichever async
    /// creation finishes last completes the link.
    /// </summary>
    private void UpdateMinimapRenderTexture(PlayerBasedUI playerBasedUI, MinimapCamera minimapCamera)
    {
        if (!minimapCamera)
            return;

        if (!playerBasedUI)
            return;

        UIPlayerBasedGameplayCanvas uiGamePlayCanvas = playerBasedUI.GetUIGameplayCanvas();
        if (uiGamePlayCanvas)
        {
            UIPlayerBasedGameplayGameCanvas gameCanvas = uiGamePlayCanvas.GetGameCanvas();
            if (gameCanvas)
            {
                UIGameplayMinimap minimap = gameCanvas.GetMinimap();
                if (minimap)
                {
                    minimap.SetRenderTexture(minimapCamera.GetRenderTexture());
                }
            }
        }
    }

    /// <summary>
    /// Rotates the UI minimap's north anchor. A missing layer at any depth makes it a no-op, and
    /// unlike the visibility methods it does not check bMinimapSupported.
    /// </summary>
    public void UpdateMinimapNorthAngle(float angle)
    {
        if (playerBasedUI != null)
        {
            UIPlayerBasedGameplayCanvas uiGamePlayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (uiGamePlayCanvas != null)
            {
                UIPlayerBasedGameplayGameCanvas gameCanvas = uiGamePlayCanvas.GetGameCanvas();
                if (gameCanvas != null)
                {
                    UIGameplayMinimap minimap = gameCanvas.GetMinimap();
                    if (minimap != null)
                    {
                        minimap.SetNorthAnchorZRotation(angle);
                    }
                }
            }
        }
    }

    #region Updates

    /// <summary>
    /// Hook that runs on the owner once the game state sent by ServerGameStateReady has resolved
    /// locally.
    /// </summary>
    protected virtual void OnGameStateReady(BaseGameState baseGameState)
    {

    }

    /// <summary>
    /// Points the minimap camera at the new character. If the camera is still being created,
    /// OnMinimapCameraCreated sets the same target when it arrives.
    /// </summary>
    protected virtual void OnMyPlayerCharacterSpawned(PlayerCharacter playerCharacter)
    {
        if (minimapCamera && playerCharacter)
        {
            minimapCamera.SetTargetTransform(playerCharacter.GetPlayerTransform());
        }
    }

    protected virtual void OnPlayerInBedChanged(bool bIsInBed, CharacterBedMode bedMode)
    {
        onPlayerIsInBedChanged?.Invoke(this, bIsInBed, bedMode);
    }

    protected virtual void OnPlayerSleepingChanged(bool bIsSleeping)
    {
        onPlayerSleepingChanged?.Invoke(this, bIsSleeping);

        // Only the owning peer shows the sleeping screen effect.
        if (IsLocal())
        {
            PlayerBasedUI playerBasedUI = GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedEffectsCanvas uiEffectsCanvas = playerBasedUI.GetUIEffectsCanvas();
                if (uiEffectsCanvas)
                {
                    uiEffectsCanvas.SetSleepingEffectOn(bIsSleeping);
                }
            }
        }

        // On the server, falling asleep inside a BuyableHouse also puts the active pet to bed
        // there. The house is found through the interactor's entered action and its
        // BuyableHouseProp component.
        if (networkObject != null && networkObject.IsServer())
        {
            if (bIsSleeping)
            {
                BuyableHouse currentEnteredBuyableHouse = null;

                if (controllerInteractor)
                {
                    IActionEnterExitInteract actionEnterExitInteract = controllerInteractor.GetEnteredAction();
                    if (actionEnterExitInteract != null && actionEnterExitInteract.GetGameObject())
                    {
                        BuyableHouseProp enteredBuyableHouse = actionEnterExitInteract.GetGameObject().GetComponent<BuyableHouseProp>();
                        if (enteredBuyableHouse)
                        {
                            currentEnteredBuyableHouse = enteredBuyableHouse.GetHouse();
                        }
                    }
                }

                // A pet that exists but is not following makes the method return before
                // SetActivePetInBed is called. With no active pet, the call still goes ahead.
                if (currentEnteredBuyableHouse && controllerPet)
                {
                    //If we are in a buyable building. Then lets bring our pet too.
                    Pet currentActivePet = controllerPet.GetActivePet();
                    if (currentActivePet)
                    {
                        //Don't bring pet along if its not following us. He doesn't want to go to sleep yet!
                        PetMovement petMovement = currentActivePet.GetPetMovement();
                        if (petMovement && !petMovement.IsPetFollowing())
                            return;
                    }

                    controllerPet.SetActivePetInBed(currentEnteredBuyableHouse, true);
                }
            }
        }
    }

    protected virtual void OnPlayerNameUpdated(string playerName)
    {
        // The GameObject is renamed to the runtime type name plus the player name. For example, a
        // plain PlayerController for a player named Guest becomes PlayerController_Guest.
        name = GetType() + "_" + playerName;
        if (playerCharacter)
        {
            playerCharacter.SetPlayerName(playerName);
        }

        // The minimap info title follows the name only when this controller has a MinimapIcon.
        if (minimapIcon)
        {
            iconMapInfo.SetTitle(playerName);
        }

        onPlayerNameUpdated?.Invoke(this, playerName);
    }

    protected virtual void OnServerLoadedSaveData(SavePlayerPersistentData playerPersistentData)
    {
        if (playerPersistentData == null || networkObject == null)
            return;

        Debug.Log("Save data loaded for player " + GetPlayerName());

        // The save is marked as received before clothes are applied, because
        // ServerLoadSavedClothesOnActivePlayer refuses to run unforced without it.
        this.bHasRecievedSave = true;

        ServerLoadSavedClothesOnActivePlayer();
    }

    /// <summary>
    /// Server law enforcement script will call this with the player that had died. Called before PlayerCharacter has been destroyed
    /// </summary>
    /// <param name="playerCharacter">The player character that died</param>
    public void OnServerPlayerDied(PlayerCharacter playerCharacter)
    {
        onServerPlayerDied?.Invoke(this, playerCharacter);
    }

    /// <summary>
    /// Empty public hook. ServerSpawnPlayerCharacter calls it right after raising
    /// onServerPlayerSpawned.
    /// </summary>
    public void OnServerPlayerSpawned(PlayerCharacter playerCharacter)
    {

    }

    /// <summary>
    /// The field is stored before the checks. The camera is destroyed if this controller was
    /// destroyed while the camera was being created, or if this peer no longer owns the object;
    /// !this is Unity's check for a destroyed component.
    /// </summary>
    private void OnGameplayCameraCreated(GameplayCamera gameplayCamera)
    {
        this.gameplayCamera = gameplayCamera;

        if (!this || !gameObject || !networkObject.IsOwner())
        {
            Destroy(gameplayCamera.gameObject);
            return;
        }

        gameplayCamera.AssignPlayerController(this);
        // Re-applies the current focus, so a focus set before the camera existed takes effect now.
        // A null focus makes SetOwnerCameraFocus return.
        SetOwnerCameraFocus(currentCameraFocus);
        onGameplayCameraCreated?.Invoke(this, gameplayCamera);
        OnGameplayCameraLocalIDChanged(this, localPlayerid);
    }

    private void OnGameplayCameraLocalIDChanged(PlayerController playerController, int localPlayerid)
    {
        if (gameplayCamera)
        {
            gameplayCamera.SetLocalPlayerid(localPlayerid);
        }
    }

    protected virtual void OnPlayerTransformChanged(Transform playerTransform)
    {

    }

    /// <summary>
    /// Checks respawn permission again. It then asks the gamemode to respawn an existing character
    /// with the chosen option, or to spawn one when there is none. With no gamemode nothing
    /// happens.
    /// </summary>
    protected virtual void OnServerRespawnPlayerCharacter(int respawnSystemOption)
    {
        if(!IsAllowedToRespawn())
        {
            return;
        }

        BaseGamemode baseGamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
        if (baseGamemode)
        {
            if (GetPlayerCharacter())
            baseGamemode.RespawnPlayerCharacter(this, respawnSystemOption);
            else
            baseGamemode.SpawnPlayerCharacter(this, null, true);
        }
    }

    protected virtual void OnOwnershipChanged(bool bIsOwner)
    {
        UpdateOwnerPlayerBasedUI();

        if (bIsOwner)
        {
            // The gameplay camera is requested at most once per controller, whatever later
            // ownership changes do.
            if (!bRequestedCameraCreation)
            {
                bRequestedCameraCreation = true;
                GameplayCamera.CreateGameplayCamera(OnGameplayCameraCreated);
            }

            // The minimap camera is requested only when minimaps are supported, none exists yet
            // and no request is pending.
            if (!minimapCamera && bMinimapSupported && !bRequestedMinimapCameraCreation)
            {
                bRequestedMinimapCameraCreation = true;
                MinimapCamera.CreateMinimapCamera(this, OnMinimapCameraCreated);
            }
        }
        else
        {
            // Losing ownership destroys the owner-only cameras. The fields are not cleared here;
            // once destruction completes, Unity's null check on destroyed objects makes them read
            // as missing.
            if (gameplayCamera)
            {
                Destroy(gameplayCamera.gameObject);
            }

            if (minimapCamera)
            {
                Destroy(minimapCamera.gameObject);
            }
        }
    }

    /// <summary>
    /// Stores the camera and aims it at the current character if there is one.
    /// OnMyPlayerCharacterSpawned covers a character that arrives later.
    /// </summary>
    private void OnMinimapCameraCreated(MinimapCamera minimapCamera)
    {
        this.minimapCamera = minimapCamera;

        if (playerCharacter)
        {
            minimapCamera.SetTargetTransform(playerCharacter.GetPlayerTransform());
        }

        UpdateMinimapRenderTexture(playerBasedUI, minimapCamera);
    }

    /// <summary>
    /// Stores the character and subscribes to its sleep and bed events. It replays their current
    /// values at once, so listeners and UI match a character that was already asleep or in bed when
    /// it arrived.
    /// </summary>
    protected virtual void OnClientPlayerCharacterSpawned(PlayerCharacter playerCharacter)
    {
        this.playerCharacter = playerCharacter;

        if (playerCharacter)
        {
            playerCharacter.SetPlayerName(GetPlayerName());
            playerCharacter.onPlayerSleepingChanged += OnPlayerSleepingChanged;
            playerCharacter.onPlayerInBedChanged += OnPlayerInBedChanged;
            OnPlayerInBedChanged(playerCharacter.IsInBed(), playerCharacter.GetCharacterBedMode());
            OnPlayerSleepingChanged(playerCharacter.IsSleeping());

            playerCharacter.AssignPlayerController(this);
        }

        // Only the peer that owns the character runs OnMyPlayerCharacterSpawned.
        if (playerCharacter.networkObject.IsOwner())
        {
            OnMyPlayerCharacterSpawned(playerCharacter);
        }

        // The minimap icon tracks the character's player transform.
        if (minimapIcon)
        {
            minimapIcon.SetIconTransform(playerCharacter.GetPlayerTransform());
        }
    }

    protected virtual void OnClientPlayerCharacterDestroyed(PlayerCharacter playerCharacter)
    {

    }

    /// <summary>
    /// On the owner, the free camera takes over input and the gameplay, job and gamemode canvases
    /// are hidden.
    /// </summary>
    protected virtual void OnClientFreeCamSpawned(FreeCamera freeCamera)
    {
        if (freeCamera == null)
            return;
        CameraFocus cameraFocus = freeCamera.GetComponent<CameraFocus>();

        freeCamera.AssignPlayerController(this);

        if (controllerInputManager)
            controllerInputManager.DisablePlayerTransformInput(freeCamera);

        SetAllUIVisible(false);

        onFreeCameraSpawned?.Invoke(this, freeCamera);
    }

    /// <summary>
    /// freeCamera still holds the old camera here, because ClientOnFreeCamSelect clears it only
    /// after this call. Listeners therefore receive the camera being removed.
    /// </summary>
    protected virtual void OnClientFreeCamDestroyed()
    {
        if (controllerInputManager)
            controllerInputManager.EnablePlayerTransformInput(freeCamera);

        SetAllUIVisible(true);

        onFreeCameraDestroyed?.Invoke(this, freeCamera);
    }

    protected virtual void OnClientOnServerPersistentDataLoaded()
    {

    }

    /// <summary>
    /// Creates the per-player UI asynchronously when this peer owns the controller and has no UI
    /// yet. A non-owner releases an instance it holds. A subclass returning false from
    /// IsAllowedPlayerBasedUI skips both.
    /// </summary>
    private void UpdateOwnerPlayerBasedUI()
    {
        if (!IsAllowedPlayerBasedUI())
            return;

        if (networkObject.IsOwner())
        {
            if (!playerBasedUI)
                PlayerBasedUI.CreateInstanceAsync(this, OnPlayerBasedUIAssigned);
        }
        else if (playerBasedUI)
        {
            if(playerBasedUI)
                Addressables.ReleaseInstance(playerBasedUI.gameObject);
        }
    }

    protected virtual void OnPlayerHasLoaded()
    {
        onPlayerHasLoaded?.Invoke(this);
    }

    /// <summary>
    /// The field is set even if the controller was destroyed while the UI was being created. In
    /// that case the instance is released at once and nothing else runs.
    /// </summary>
    protected virtual void OnPlayerBasedUIAssigned(PlayerBasedUI playerBasedUI)
    {
        this.playerBasedUI = playerBasedUI;

        if (!this)
        {
            Addressables.ReleaseInstance(playerBasedUI.gameObject);
            return;
        }

        onPlayerBasedUIAssigned?.Invoke(playerBasedUI);

        // A supported minimap is shown, then wired to the minimap camera if that camera already
        // exists.
        if (bMinimapSupported)
        {
            SetMinimapVisible(true);
        }

        UpdateMinimapRenderTexture(playerBasedUI, minimapCamera);
    }

    #endregion

    #region Clients

    /// <summary>
    /// Host-only message. The payload is read with ReadBytesAndSize and deserialized into
    /// PlayerClothesData, then passed to ClientUpdateClothes, which updates the owner's save and
    /// sends it back to the server.
    /// </summary>
    private void ClientUpdateOwnerClothes(HawkNetReader reader, HawkRPCInfo info)
    {
        //Ensure only the server can handle this call
        if (!info.sender.IsHost)
            return;

        PlayerClothesData clothesData = reader.ReadBytesAndSize().Deserialize<PlayerClothesData>();
        ClientUpdateClothes(clothesData);
    }

    /// <summary>
    /// Applied only if this peer has a gameplay camera. OnOwnershipChanged creates one only on the
    /// owner.
    /// </summary>
    private void ClientSetCameraShake(HawkNetReader reader, HawkRPCInfo info)
    {
        CameraShakeSettings cameraShakeSettings = reader.ReadBytesAndSize().Deserialize<CameraShakeSettings>();

        if (gameplayCamera)
            gameplayCamera.Shake(cameraShakeSettings);
    }

    #endregion

    #region Public_Functions

    /// <summary>
    /// Tells the client to load its save state, can only be called by server
    /// </summary>
    public void ServerRequestLoadSave()
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        // The id goes over the wire as a single byte, so only ids 0 to 255 arrive intact. A larger
        // int keeps its low eight bits; for example, 257 arrives as 1.
        networkObject.SendRPC(RPC_CLIENT_REQUEST_LOAD_SAVE, RPCRecievers.Owner, (byte)localPlayerid);
    }

    /// <summary>
    /// Used by server and client. If calling from server, server must be the owner of PlayerController. If calling by client, client can call for themselves only.
    /// </summary>
    /// <param name="respawnSystemOption">The index of the respawn location. IF -1 is set, then client will invoke SetupRespawn using the PlayerController.respawnSystemOption. Server will then make the SetupRespawn client authoritive.</param>
    public void ClientRequestRespawn(int respawnSystemOption = -1)
    {
        // Only the owner or the server may call this. With the default -1, a respawn system whose
        // HandleRespawning returns true handles the respawn on this peer and no RPC is sent. Any
        // other option, or a false result, goes to the server, which rechecks the sender and
        // permission.
        if (!networkObject.IsServer() && !networkObject.IsOwner())
            return;

        //this is to allow clients to handle their own respawn position so that the server is not authoritive
        if (respawnSystemOption == -1 && respawnSystem && respawnSystem.HandleRespawning(this, true))
            return;

        networkObject.SendRPC(RPC_SERVER_RESPAWN_PLAYER_CHARACTER, RPCRecievers.Server, respawnSystemOption);
    }

    /// <summary>
    /// Sends the game state's network id straight to the owning connection, which waits for that
    /// object in ClientGameStateReady.
    /// </summary>
    public void ServerGameStateReady(BaseGameState baseGameState)
    {
        if (!networkObject.IsServer() || !baseGameState)
            return;

        networkObject.SendRPC(RPC_CLIENT_GAME_STATE_READY, networkObject.GetOwner(), baseGameState.networkObject.GetNetworkID());
    }

    /// <summary>
    /// For owner to send their persistent data
    /// </summary>
    public void ClientSendPersistentData()
    {
        ClientSendPersistentData(playerPersistentData);
    }

    /// <summary>
    /// Only the owner sends, and null data sends nothing. The payload is serialized with
    /// SerializeNonAlloc and read back on the server by ServerSendPersistentData.
    /// </summary>
    private void ClientSendPersistentData(SavePlayerPersistentData playerPersistentData)
    {
        if (networkObject == null || !networkObject.IsOwner())
            return;

        if (playerPersistentData != null)
            networkObject.SendRPC(RPC_SERVER_SEND_PERSISTENT_DATA, RPCRecievers.Server, playerPersistentData.SerializeNonAlloc());
    }

    /// <summary>
    /// Sends true, which the server treats as a toggle. It spawns a free camera when none exists
    /// and a player transform is set; otherwise it destroys the current one.
    /// </summary>
    public void ClientFreeCameraSelectPressed()
    {
        if (!networkObject.IsOwner() && !networkObject.IsServer())
            return;

        if (disableFreeCameraHandles.Count > 0)
            return;

        networkObject.SendRPC(RPC_SERVER_ON_FREE_CAM_SELECT, RPCRecievers.Server, true);
    }

    /// <summary> 
    /// Will immediately reset to freecam to main gameplay character
    /// </summary>
    public void ClientDestroyFreeCamera()
    {
        // Sends false, which always means destroy on the server. Unlike the toggle, this is not
        // blocked by disable handles.
        if (!networkObject.IsOwner() && !networkObject.IsServer())
            return;

        networkObject.SendRPC(RPC_SERVER_ON_FREE_CAM_SELECT, RPCRecievers.Server, false);
    }

    //Server only
    /// <summary>
    /// Server informs all non-owning, non-server clients of this PlayerController's transform.
    /// </summary>
    private void ServerInformPlayerTransform()
    {
        if (!networkObject.IsServer() || !playerTransform)
            return;

        // Clients receive the network id of the behaviour found from the transform, not the
        // transform itself. ClientUpdatePlayerTransform rebuilds a transform from that object.
        HawkNetworkBehaviour networkBehaviour = playerTransform.GetComponentElseParent<HawkNetworkBehaviour>();
        if (networkBehaviour != null)
            networkObject.SendRPC(RPC_CLIENT_UPDATE_PLAYER_TRANSFORM, true,
                RPCRecievers.AllBuffered, 
                HawkNetworkManager.DefaultInstance.GetTimestep(),
                networkBehaviour.networkObject.GetNetworkID());
    }

    /// <summary>
    /// Will kick this player controller and dropout associated player(s).
    /// </summary>
    public void ServerKick()
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        // A split-screen controller (local id above 0) is dropped through LocalPlayerManager and
        // the method returns there. Only local id 0 reaches the connection kick below.
        if (IsSplitscreenPlayer())
        {
            //If player is a split screen player. Dropout the main player.
            UnitySingleton<LocalPlayerManager>.Instance.ClientRequestLocalPlayerDropout(this);
            return;
        }

        WobblyNetworkManager.Instance.KickPlayer(networkObject.GetOwner());
    }

    /// <summary>
    /// A repeated value returns early. A new value is stored for future spawns and pushed to the
    /// current character's customize component, if there is one.
    /// </summary>
    public void ServerSetAllowedCustomClothingAbilities(bool bServerAllowedCustomsClothingAbilities)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        if (this.bServerAllowedCustomsClothingAbilities == bServerAllowedCustomsClothingAbilities)
            return;

        this.bServerAllowedCustomsClothingAbilities = bServerAllowedCustomsClothingAbilities;
        if (networkObject.IsServer())
        {
            if (playerCharacter)
            {
                CharacterCustomize customize = playerCharacter.GetPlayerCharacterCustomize();
                if (customize)
                {
                    customize.ServerSetAllowCustoms(this, bServerAllowedCustomsClothingAbilities);
                }
            }
        }
    }

    #endregion

    #region Client_Networking_Recieve

    // This will only be allowed through the Server/Host
    private void ClientSetAllowedToRespawn(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads the timestep and then the flag, matching SetAllowedToRespawn's send order. An
        // older timestep is ignored, but an equal one is applied.
        ulong timestep = reader.ReadUInt64();
        if (lastSetAllowedRespawnTimestamp > timestep)
            return;
        lastSetAllowedRespawnTimestamp = timestep;

        bServerAllowedToRespawn = reader.ReadBoolean();
    }

    private void ClientUpdateName(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads the timestep and then the name, matching SetServerPlayerName. An older name is
        // ignored, but an equal timestep is applied.
        ulong timestep = reader.ReadUInt64();
        if (lastNameTimestamp > timestep)
            return;
        lastNameTimestamp = timestep;

        string playerName = reader.ReadString();

        this.playerName = playerName;
        OnPlayerNameUpdated(playerName);
    }

    protected virtual void ClientPlayerCharacterSpawned(HawkNetReader reader, HawkRPCInfo info)
    {
        // A newer spawn stops any pending lookup for an earlier character, so only the newest id
        // resolves and raises onPlayerSpawned.
        ulong timestep = reader.ReadUInt64();
        if (playerCharacterSpawnedTimestep >= timestep)
            return;
        playerCharacterSpawnedTimestep = timestep;

        uint playerCharacterNetworkid = reader.ReadUInt32();

        if (attemptFindPlayerCharacterCoroutine != null)
            StopCoroutine(attemptFindPlayerCharacterCoroutine);
        attemptFindPlayerCharacterCoroutine = StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<PlayerCharacter>(playerCharacterNetworkid, x =>
        {
            playerCharacter = x;
            if (playerCharacter)
            {
                OnClientPlayerCharacterSpawned(playerCharacter);
                onPlayerSpawned?.Invoke(this, playerCharacter);
            }
        }));
    }

    protected virtual void ServerSendPersistentData(HawkNetReader reader, HawkRPCInfo info)
    {
        //Ensure the persistent data is only loaded by the correct owner. Use this instead of networkObject.IsOwner() since server does not yet know who its owner is.
        if (networkObject.GetOwner() != info.sender)
            return;

        //If we are the host then playerPersistentData was already set so we dont need to worry about doing it
        if (!networkObject.GetOwner().IsHost)
            playerPersistentData = reader.ReadBytesAndSize().Deserialize<SavePlayerPersistentData>();

         // Applies the save on the server and raises both loaded events. It then tells every other
         // peer that the server has the data; that notice is sent even when no data was present.
         // On the host, OnLoadedSaveData also raises onPersistentDataLoaded on this same object.
         if (playerPersistentData != null)
         {
             OnServerLoadedSaveData(playerPersistentData);
            onPersistentDataLoaded?.Invoke(this, playerPersistentData);
            onServerPersistentDataLoaded?.Invoke(this, playerPersistentData);
        }

        networkObject.SendRPC(RPC_CLIENT_ON_SERVER_PERSISTENT_DATA_LOADED, RPCRecievers.Others);
    }

    protected virtual void ClientUpdatePlayerTransform(HawkNetReader reader, HawkRPCInfo info)
    {
        //Server does NOT get an update of owner transform of their player controller, specifically because the transform is already set on the server.
        if (networkObject.IsServer())
            return;

        ulong timestep = reader.ReadUInt64();
        if (playerTransformTimestep >= timestep)
            return;
        playerTransformTimestep = timestep;

        // The id is resolved by coroutine. A PlayerCharacter also becomes the stored character and
        // supplies its own player transform; any other object supplies its own transform.
        uint networkBehaviour = reader.ReadUInt32();

        if (attemptSetPlayerTransformCoroutine != null)
            StopCoroutine(attemptSetPlayerTransformCoroutine);
        attemptSetPlayerTransformCoroutine = StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkBehaviour, x =>
        {
            PlayerCharacter playerCharacter = x as PlayerCharacter;
            Transform playerTransform = null;

            if (playerCharacter)
            {
                this.playerCharacter = playerCharacter;
                playerTransform = playerCharacter.GetPlayerTransform();
            }
            else
                playerTransform = x.transform;

            SetPlayerTransform(playerTransform);
        }));
    }

    private void ClientFocusCamera(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsOwner())
            return;

        if (!info.sender.IsHost)
            return;

        // Accepted only on the owner and only from the host. The send number must be larger than
        // the last one applied.
        uint send = reader.ReadUInt32();
        if (clientCameraFocusID >= send)
            return;
        clientCameraFocusID = send;

        // The focus is found by name: the network object itself when its name matches, otherwise
        // the first child CameraFocus whose GameObject has that name. No match leaves the focus
        // unchanged.
        uint networkid = reader.ReadUInt32();
        string gameObjectName = reader.ReadString();

        if (attemptFocusCameraTargetCoroutine != null)
            StopCoroutine(attemptFocusCameraTargetCoroutine);
        attemptFocusCameraTargetCoroutine = StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<HawkNetworkBehaviour>(networkid, x =>
        {
            if (x)
            {
                GameObject gameObject = x.gameObject;
                if (gameObject)
                {
                    CameraFocus cameraFocus = null;
                    if (gameObject.name == gameObjectName)
                    {
                        cameraFocus = gameObject.GetComponent<CameraFocus>();
                    }
                    else
                    {
                        cameraFocus = Array.Find(gameObject.GetComponentsInChildren<CameraFocus>(), childCameraFocus => childCameraFocus.GetGameObject().name == gameObjectName);
                    }

                    if (cameraFocus != null)
                        SetOwnerCameraFocus(cameraFocus);
                }
            }
        }));
    }

    protected virtual void ServerOnFreeCamSelect(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
            return;

        //Only the owner of this controller or the host may change its free camera
        if (info.sender != networkObject.GetOwner() && !info.sender.IsHost)
            return;

        bool bEnabled = reader.ReadBoolean();
        if (bEnabled)
        {
            // Enabling spawns only when no free camera exists and a player transform is set. Every
            // other case destroys the current camera, which does nothing when there is none.
            if (!freeCamera && GetPlayerTransform())
            {
                ServerSpawnFreeCamera();
            }
            else
            {
                ServerDestoryFreeCamera();
            }
        }
        else
        {
            ServerDestoryFreeCamera();
        }
    }

    /// <summary>
    /// Any pending lookup is stopped first, so a slow enable cannot reassign the camera after a
    /// later disable. The network id is read only for enable, matching the server's RPC.
    /// </summary>
    protected virtual void ClientOnFreeCamSelect(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsOwner())
            return;

        bool bEnabled = reader.ReadBoolean();

        if (attemptFindFreeCameraCoroutine != null)
            StopCoroutine(attemptFindFreeCameraCoroutine);
        if (bEnabled)
        {
            uint networkid = reader.ReadUInt32();
            attemptFindFreeCameraCoroutine = StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<FreeCamera>(networkid, x =>
            {
                freeCamera = x;
                if (freeCamera)
                {
                    OnClientFreeCamSpawned(freeCamera);
                }
            }));
        }
        else
        {
            // The camera is hidden locally at once, without waiting for the server's delayed
            // destroy.
            if(freeCamera)
                freeCamera.gameObject.SetActive(false);

            OnClientFreeCamDestroyed();

            freeCamera = null;
        }
    }

    /// <summary>
    /// Each call starts its own wait and keeps no handle, so several pending waits can each set
    /// gameState when they resolve.
    /// </summary>
    protected virtual void ClientGameStateReady(HawkNetReader reader, HawkRPCInfo info)
    {
        uint messageid = reader.ReadUInt32();

        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<BaseGameState>(messageid, x =>
        {
            gameState = x;
            OnGameStateReady(gameState);
        }));
    }

    private void ServerRespawnPlayerCharacter(HawkNetReader reader, HawkRPCInfo info)
    {
        //Only the owner of this controller or the host may request a respawn
        if (info.sender != networkObject.GetOwner() && !info.sender.IsHost)
            return;

        // Permission is checked before the option is read, and checked again inside
        // OnServerRespawnPlayerCharacter.
        if (!IsAllowedToRespawn())
        {
            return;
        }

        int respawnSystemOption = reader.ReadInt32();
        OnServerRespawnPlayerCharacter(respawnSystemOption);
    }

    /// <summary>
    /// Only a request sent by the host is honoured. The byte is widened back to int and used as the
    /// local player id for the slot lookup.
    /// </summary>
    private void ClientRequestLoadSave(HawkNetReader reader, HawkRPCInfo info)
    {
        if (info.sender.IsHost) //Host send the RPC
        {
            int localPlayerid = reader.ReadByte();
            LoadSaveData(localPlayerid);
        }
    }

    private void ClientOnServerPersistentDataLoaded(HawkNetReader reader, HawkRPCInfo info)
    {
        //Ensure only the server can handle this call
        if (!info.sender.IsHost)
            return;

        OnClientOnServerPersistentDataLoaded();
    }

    #endregion

    #region Server_Networking_Recieve

    /// <summary>
    /// Only the controller's owner may change this. The value goes to the internal setter, which on
    /// the server destroys or respawns the character.
    /// </summary>
    private void ServerSetAllowedPlayerCharacter(HawkNetReader reader, HawkRPCInfo info)
    {
        if (info.sender != networkObject.GetOwner())
        {
            return;
        }

        ClientSetAllowedPlayerCharacter_Internal(reader.ReadBoolean());
    }

    /// <summary>
    /// The server set the respawn system itself, so it ignores this. Read order is flag, timestep,
    /// then the id only when the flag is true, matching SetRespawnSystem's sends.
    /// </summary>
    private void ClientSetRespawnSystem(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
            return;

        bool bHasRespawnSystem = reader.ReadBoolean();

        ulong timestep = reader.ReadUInt64();
        if (setRespawnSystemTimestep >= timestep)
            return;
        setRespawnSystemTimestep = timestep;

        if (bHasRespawnSystem)
        {
            uint networkid = reader.ReadUInt32();
            StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<RespawnSystem>(networkid, x =>
            {
                SetRespawnSystem(x);
            }));
        }
        else
        {
            SetRespawnSystem(null);
        }
    }

    /// <summary>
    /// The server already stored the id in SetLocalPlayerid before sending it, so only other peers
    /// apply it here. On the owner, that call also registers with LocalPlayerManager and raises
    /// onLocalPlayeridAssigned.
    /// </summary>
    private void ClientSetLocalPlayerID(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
            return;

        SetLocalPlayerid(reader.ReadInt32());
    }

    /// <summary>
    /// The character is looked up by id through GameInstance. If it is already gone, nothing is
    /// raised. The stored playerCharacter field is not touched here.
    /// </summary>
    private void ClientPlayerCharacterDestroyed(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost) //Client is recieving this function from server (Host)
            return;

        uint networkid = reader.ReadUInt32();

        PlayerCharacter playerCharacter = UnitySingleton<GameInstance>.Instance.GetPlayerCharacterByNetworkID(networkid);
        if (playerCharacter)
        {
            OnClientPlayerCharacterDestroyed(playerCharacter);
            onPlayerDestroyed?.Invoke(this, playerCharacter);
        }
    }

    /// <summary>
    /// The flag makes this run once per peer. The server re-broadcasts to all peers only when the
    /// sender is the owner and also the host. For a remote owner, the server marks the controller
    /// loaded without re-broadcasting.
    /// </summary>
    private void ClientSetHasPlayerLoaded(HawkNetReader reader, HawkRPCInfo info)
    {
        if (bHasPlayerLoaded)
            return;

        bHasPlayerLoaded = true;

        if (info.sender == networkObject.GetOwner() && networkObject.IsServer() && info.sender.IsHost)
            networkObject.SendRPC(RPC_CLIENT_SET_HAS_PLAYER_LOADED, RPCRecievers.All);

        OnPlayerHasLoaded();
    }

    public bool HasPlayerLoaded()
    {
        return bHasPlayerLoaded;
    }

    public FreeCamera GetFreeCamera()
    {
        return freeCamera;
    }

    #endregion

    #region Setters

    /// <summary>
    /// Moves the transform and its Rigidbody, if any, then releases whatever the character's body
    /// holds and lets the character reposition itself. Without a character, Physics.SyncTransforms
    /// pushes the moved transform into the physics scene at once.
    /// </summary>
    public void SetPosition(Vector3 position)
    {
        Transform targetTransform = GetPlayerTransform();
        if (targetTransform)
        {
            targetTransform.position = position;
            Rigidbody targetRigidbody = targetTransform.GetComponent<Rigidbody>();
            if (targetRigidbody)
            {
                targetRigidbody.position = position;
            }
        }

        if (playerCharacter)
        {
            PlayerBody playerBody = playerCharacter.GetPlayerBody();
            if (playerBody)
            {
                playerBody.ForceLetGoEverything();
            }
            playerCharacter.SetPlayerPosition(position);
        }
        else
        {
            Physics.SyncTransforms();
        }
    }

    /// <summary>
    /// Same steps as SetPosition, applied to rotation.
    /// </summary>
    public void SetRotation(Quaternion rotation)
    {
        Transform targetTransform = GetPlayerTransform();
        if (targetTransform)
        {
            targetTransform.rotation = rotation;
            Rigidbody targetRigidbody = targetTransform.GetComponent<Rigidbody>();
            if (targetRigidbody)
            {
                targetRigidbody.rotation = rotation;
            }
        }

        if (playerCharacter)
        {
            PlayerBody playerBody = playerCharacter.GetPlayerBody();
            if (playerBody)
            {
                playerBody.ForceLetGoEverything();
            }
            playerCharacter.SetPlayerRotation(rotation);
        }
        else
        {
            Physics.SyncTransforms();
        }
    }

    /// <summary>
    /// Position is applied before rotation. Each call releases held objects and does its own sync.
    /// </summary>
    public void SetPositionRotation(Vector3 position, Quaternion rotation)
    {
        SetPosition(position);
        SetRotation(rotation);
    }

    public PlayerControllerEmployment GetPlayerControllerEmployment()
    {
        return controllerEmployment;
    }

    public PlayerControllerUnlocker GetPlayerControllerUnlocker()
    {
        return controllerUnlocker;
    }

    /// <summary>
    /// The name of this player controller. Most common approach is players naming this themselves. Or you could set this to JoinedSteamFriend if you have a working System for that.
    /// </summary>
    /// <param name="playerName">The players name</param>
    public void SetServerPlayerName(string playerName)
    {
        // Server only. The name is stored, sent to the other peers with the current timestep so
        // ClientUpdateName can ignore stale names, and applied locally through
        // OnPlayerNameUpdated.
        if (networkObject == null || !networkObject.IsServer())
            return;

        this.playerName = playerName;
        networkObject.SendRPC(RPC_CLIENT_NAME_UPDATE, true, RPCRecievers.OthersBuffered, HawkNetworkManager.DefaultInstance.GetTimestep(), playerName);
        OnPlayerNameUpdated(playerName);
    }

    /// <summary>
    /// Sets the local player id. Local player id's are only assigned if they should be considered as author of different input. Initial value is 0 and that is the original player, any additional players are split screen players. Can only be assigned by server.
    /// </summary>
    /// <param name="localPlayerid"></param>
    public void SetLocalPlayerid(int localPlayerid)
    {
        // Every peer that calls this stores the id. The server also pushes it to the owner and
        // asks the owner to load the save for that id. The owner registers itself with
        // LocalPlayerManager and re-checks earlier missions. Listeners, including the gameplay
        // camera, are told in between.
        this.localPlayerid = localPlayerid;

        if (networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_LOCAL_PLAYER_ID, RPCRecievers.Owner, localPlayerid);
            ServerRequestLoadSave();
        }

        if (networkObject.IsOwner())
        {
            UnitySingleton<LocalPlayerManager>.Instance.ClientSetLocalPlayer(this);
        }

        onLocalPlayeridAssigned?.Invoke(this, localPlayerid);

        if (networkObject.IsOwner() && UnitySingleton<WorldMissionManager>.Instance)
        {
            UnitySingleton<WorldMissionManager>.Instance.CompletePreviousMissions();
        }
    }

    public void SetOwnerCameraFocusPlayer()
    {
        if (playerCharacter)
            SetOwnerCameraFocus(playerCharacter.GetCameraFocus());
    }

    public void SetOwnerCameraFocusPrevious()
    {
        if (previousCameraFocus)
            SetOwnerCameraFocus(previousCameraFocus);
        else
        {
            Debug.LogError("Something has gone wrong, this is no previous camera... setting camera to player");
            SetOwnerCameraFocusPlayer();
        }
    }
    
    public void SetOwnerCameraFocus(CameraFocus cameraFocus, bool bAppendPrevious = true)
    {
        if (cameraFocus == null)
            return;

        // Focusing anything other than the active free camera first asks the server to toggle the
        // free camera; with a camera present, the toggle destroys it.
        if (freeCamera && freeCamera.GetComponent<CameraFocus>() != cameraFocus)
        {
            ClientFreeCameraSelectPressed();
        }

        // With bAppendPrevious false the previous focus is kept, so a later
        // SetOwnerCameraFocusPrevious skips this change.
        if (bAppendPrevious)
            previousCameraFocus = currentCameraFocus;

        currentCameraFocus = cameraFocus;

        // The owner applies focus directly, unfocusing the previous target first. A server that is
        // not the owner sends the target's network id, GameObject name and a new send number
        // instead. It returns without raising onCameraFocusChanged if the target lacks a
        // GameObject or a network object.
        if (networkObject.IsOwner())
        {
            previousCameraFocus?.UnfocusCamera(this);
            cameraFocus.FocusCamera(this);
        }
        else if (networkObject.IsServer())
        {
            //We only sent GameObject and NetworkObject, because it may NOT be a HawkNetworkBehaviour, and we cannot sent raw component references
            GameObject gameObject = cameraFocus.GetGameObject();
            HawkNetworkObject networkObject = cameraFocus.GetNetworkObject();
            if (!gameObject || networkObject == null)
                return;

            this.networkObject.SendRPC(
                RPC_CLIENT_FOCUS_CAMERA, 
                RPCRecievers.Owner, 
                ++serverChangeCameraSendID, networkObject.GetNetworkID(), gameObject.name);
        }

        onCameraFocusChanged?.Invoke(this, currentCameraFocus);
    }

    /// <summary>
    /// Only a real change raises the event and hook. On the server, a non-null transform is also
    /// broadcast to clients.
    /// </summary>
    public virtual void SetPlayerTransform(Transform playerTransform)
    {
        if (this.playerTransform != playerTransform)
        {
            this.playerTransform = playerTransform;

            onPlayerTransformChanged?.Invoke(this, playerTransform);
            OnPlayerTransformChanged(playerTransform);

            if (playerTransform && networkObject.IsServer())
            {
                ServerInformPlayerTransform();
            }
        }
    }

    /// <summary>
    /// The owner shakes its own camera. The server forwards the settings to the owner, where
    /// ClientSetCameraShake applies them. Any other peer does nothing.
    /// </summary>
    public void ShakeCamera(CameraShakeSettings cameraShake)
    {
        if (IsLocal())
        {
            if (gameplayCamera)
                gameplayCamera.Shake(cameraShake);
        }
        else
        {
            if (networkObject != null && networkObject.IsServer())
            {
                networkObject.SendRPC(RPC_CLIENT_SET_CAMERA_SHAKE, RPCRecievers.Owner, cameraShake.SerializeNonAlloc());
            }
        }
    }

    public void ClientSetAllowedPlayerCharacter(bool bAllowedPlayerCharacter)
    {
        // An unchanged value returns at once. A change is applied locally first; a remote owner
        // then sends it to the server, where ServerSetAllowedPlayerCharacter applies it again with
        // the server-side effects.
        if (this.bAllowedPlayerCharacter == bAllowedPlayerCharacter)
            return;

        if (networkObject != null)
        {
            ClientSetAllowedPlayerCharacter_Internal(bAllowedPlayerCharacter);

            //Only worry about calling this RPC if we are the client and not the server.
            if (!networkObject.IsServer() && networkObject.IsOwner())
                networkObject.SendRPC(RPC_SERVER_SET_ALLOWED_PLAYER_CHARACTER, RPCRecievers.Server, bAllowedPlayerCharacter);
        }
    }

    /// <summary>
    /// Server only. The clothes are serialized and sent to the owner, which writes them into its
    /// save in ClientUpdateOwnerClothes.
    /// </summary>
    public void ServerUpdateClothes(PlayerClothesData clothesData)
    {
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_UPDATE_OWNER_CLOTHES, RPCRecievers.Owner, clothesData.SerializeNonAlloc());
        }
    }

    /// <summary>
    /// Only the owner updates its save. The clothes become current, are copied into the wardrobe,
    /// and the whole save is sent back to the server. If no save is loaded yet, the clothes are
    /// dropped.
    /// </summary>
    public void ClientUpdateClothes(PlayerClothesData clothesData)
    {
        if (IsLocal())
        {
            SavePlayerPersistentData playerPersistentData = GetPlayerPersistentData();
            if (playerPersistentData != null)
            {
                playerPersistentData.CurrentClothes = clothesData;
                playerPersistentData.ApplyCurrentClothesToWardrobe();

                ClientSendPersistentData();
            }
        }
    }

    /// <summary>
    /// Stores the flag on any peer, but only the server acts on it. It destroys the character when
    /// disallowed, or calls ClientRequestRespawn with option -1 when allowed.
    /// </summary>
    private void ClientSetAllowedPlayerCharacter_Internal(bool bAllowedPlayerCharacter)
    {
        if (networkObject == null)
            return;

        this.bAllowedPlayerCharacter = bAllowedPlayerCharacter;

        if (networkObject.IsServer())
        {
            if (!bAllowedPlayerCharacter)
                ServerDestoryPlayerCharacter();

            //This will attempt to respawn then, bAllowed is enabled within respawn instead. Host has authority
            else
                ClientRequestRespawn();
        }
    }

    /// <summary>
    /// Server only. The new system becomes active at once and goes on top of the stack; adding the
    /// same system twice stores two entries.
    /// </summary>
    public void AddRespawnSystem(RespawnSystem respawnSystem)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        SetRespawnSystem(respawnSystem);

        serverRespawnSystems.Add(respawnSystem);
    }

    /// <summary>
    /// Removes the first matching entry. The active system changes only if the removed one was
    /// active: it moves to the last remaining entry, or to none when the list is empty. For
    /// example: add A, add B (B active); removing B makes A active; then removing A leaves none.
    /// </summary>
    public void RemoveRespawnSystem(RespawnSystem respawnSystem)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        serverRespawnSystems.Remove(respawnSystem);
        if (respawnSystem == this.respawnSystem)
        {
            if (serverRespawnSystems.Count > 0)
            {
                SetRespawnSystem(serverRespawnSystems[serverRespawnSystems.Count - 1]);
            }
            else
            {
                SetRespawnSystem(null);
            }
        }
    }

    /// <summary>
    /// An unchanged value sends nothing. On the server, the owner is told about the new system. A
    /// system whose network object has not started yet is sent from its networkStart callback, with
    /// the timestep taken when that callback runs.
    /// </summary>
    private void SetRespawnSystem(RespawnSystem respawnSystem)
    {
        if (this.respawnSystem != respawnSystem)
        {
            this.respawnSystem = respawnSystem;
            if (networkObject != null && networkObject.IsServer())
            {
                if (respawnSystem)
                {
                    if (respawnSystem.networkObject != null)
                        networkObject.SendRPC(RPC_CLIENT_SET_RESPAWN_SYSTEM, RPCRecievers.Owner, true, HawkNetworkManager.DefaultInstance.GetTimestep(), respawnSystem.networkObject.GetNetworkID());
                    else
                        respawnSystem.networkStart.AddCallback(x => { networkObject.SendRPC(RPC_CLIENT_SET_RESPAWN_SYSTEM, RPCRecievers.Owner, true, HawkNetworkManager.DefaultInstance.GetTimestep(), respawnSystem.networkObject.GetNetworkID()); });
                }
                else
                    networkObject.SendRPC(RPC_CLIENT_SET_RESPAWN_SYSTEM, RPCRecievers.Owner, false, HawkNetworkManager.DefaultInstance.GetTimestep());
            }
        }
    }

    #endregion

    #region Getters

    public MinimapCamera GetMinimapCamera()
    {
        return minimapCamera;
    }

    public bool HasRecievedSave()
    {
        return bHasRecievedSave;
    }

    /// <summary>
    /// A sleeping character always blocks respawning. Otherwise both the handle-based flag and the
    /// server's flag must be true. The local-only handle list is not part of this check.
    /// </summary>
    public bool IsAllowedToRespawn()
    {
        if (playerCharacter && playerCharacter.IsSleeping())
            return false;
        return bAllowedToRespawn && bServerAllowedToRespawn;

    }

    public bool IsAllowedToRespawnLocal()
    {
        return allowRespawningHandlesLocal.Count == 0;
    }

    /// <summary>
    /// These handles never leave this peer. Adding the same handle twice needs two removals before
    /// IsAllowedToRespawnLocal returns true.
    /// </summary>
    public void SetAllowedToRespawnLocal(object handle, bool bAllowedToRespawn)
    {
        if (bAllowedToRespawn)
            allowRespawningHandlesLocal.Remove(handle);
        else
            allowRespawningHandlesLocal.Add(handle);
    }

    /// <summary>
    /// Only transitions act: removing the last handle sets the flag true, and adding the first sets
    /// it false. On the server, each transition is sent to the owner with a timestep. For example:
    /// add A (blocked, sent), add B (no send), remove A (still blocked), remove B (allowed, sent).
    /// Removing a handle that was never added, while the list is empty, sends true again.
    /// </summary>
    public void SetAllowedToRespawn(object handle, bool bAllowedToRespawn)
    {
        if (networkObject == null)
            return;

        if (bAllowedToRespawn)
        {
            allowRespawningHandles.Remove(handle);
            if (allowRespawningHandles.Count == 0)
            {
                this.bAllowedToRespawn = true;
                if (networkObject.IsServer())
                {
                    networkObject.SendRPC(RPC_CLIENT_SET_ALLOWED_TO_RESPAWN, RPCRecievers.Owner, HawkNetworkManager.DefaultInstance.GetTimestep(), true);
                    bServerAllowedToRespawn = true;
                }
            }
        }
        else
        {
            allowRespawningHandles.Add(handle);
            if (allowRespawningHandles.Count == 1)
            {
                this.bAllowedToRespawn = false;
                if (networkObject.IsServer())
                {
                    networkObject.SendRPC(RPC_CLIENT_SET_ALLOWED_TO_RESPAWN, RPCRecievers.Owner, HawkNetworkManager.DefaultInstance.GetTimestep(), false);
                    bServerAllowedToRespawn = false;
                }
            }
        }
    }

    public SavePlayerPersistentData GetPlayerPersistentData()
    {
        return playerPersistentData;
    }

    /// <summary>
    /// Name of player is String.Empty if player joined by steam only
    /// </summary>
    /// <returns>The players specified name else String.Empty</returns>
    public string GetPlayerName()
    {
        return playerName;
    }

    /// <summary>
    /// Unity's implicit object-to-bool conversion makes a destroyed or missing camera read as
    /// false.
    /// </summary>
    public bool IsInFreeCam()
    {
        return freeCamera;
    }

    public GameplayCamera GetGameplayCamera()
    {
        return gameplayCamera;
    }

    public int GetLocalPlayerid()
    {
        return localPlayerid;
    }

    public bool IsSplitscreenPlayer()
    {
        return localPlayerid > 0;
    }

    /// <summary>
    /// Reflects ownership of the network object, so it is false until a network object is assigned.
    /// </summary>
    public bool IsLocal()
    {
        return networkObject != null && networkObject.IsOwner();
    }

    public PlayerCharacter GetPlayerCharacter()
    {
        return playerCharacter;
    }

    public PlayerControllerInteractor GetPlayerControllerInteractor()
    {
        return controllerInteractor;
    }

    public PlayerControllerInputManager GetPlayerControllerInputManager()
    {
        return controllerInputManager;
    }

    public PlayerControllerInputHint GetPlayerControllerInputHint()
    {
        return controllerInputHint;
    }

    public PlayerControllerPet GetPlayerControllerPet()
    {
        return controllerPet;
    }

    public PlayerControllerUI GetPlayerControllerUI()
    {
        return controllerUI;
    }

    public PlayerControllerSettings GetPlayerControllerSettings()
    {
        return controllerSettings;
    }

    public PlayerControllerSpectate GetPlayerControllerSpectate()
    {
        return controllerSpectate;
    }

    public PlayerControllerWaypoint GetPlayerControllerWaypoint()
    {
        return controllerWaypoint;
    }

    public PlayerBasedUI GetPlayerBasedUI()
    {
        return playerBasedUI;
    }

    /// <summary>
    /// The player transform that the camera focus so often targets.
    /// </summary>
    /// <returns>The current player transform</returns>
    public Transform GetPlayerTransform()
    {
        return playerTransform;
    }

    /// <summary>
    /// Whether to create a player based UI for this player controller or not
    /// </summary>
    /// <returns>True if you want to create one</returns>
    public virtual bool IsAllowedPlayerBasedUI()
    {
        return true;
    }

    /// <summary>
    /// Check if this player controller is allowed to spawn a player character or not
    /// </summary>
    /// <returns>True if able to spawn a player character</returns>
    public bool IsAllowedPlayerCharacter()
    {
        return bAllowedPlayerCharacter;
    }

    public bool IsAllowedSavedClothes()
    {
        return bAllowedSavedClothes;
    }
    public void SetAllowedSavedClothes(bool bAllowedSavedClothes)
    {
        this.bAllowedSavedClothes = bAllowedSavedClothes;
    }

    public bool HasRespawnSystem()
    {
        return respawnSystem;
    }

    /// <summary>
    /// The base controller never allows sleeping; subclasses can override this.
    /// </summary>
    public virtual bool IsAllowedToSleep()
    {
        return false;
    }

    /// <summary>
    /// Gets an array of respawn options from the respawn system
    /// </summary>
    /// <returns>Respawn options. Each element in this array can be passed back to the server to respawn at the correct location</returns>
    public List<RespawnOption> GetRespawnOptions()
    {
        // Returns null, not an empty list, when no respawn system is set.
        if (!respawnSystem)
            return null;

        return respawnSystem.GetRespawnOptions(this);
    }

    /// <summary>
    /// Reads the BaseGameState singleton, not the gameState field set by ClientGameStateReady. The
    /// generic form returns null if the singleton is not a T.
    /// </summary>
    public BaseGameState GetGameState()
    {
        return UnitySingleton<BaseGameState>.Instance;
    }

    public T GetGameState<T>() where T : BaseGameState
    {
        return UnitySingleton<BaseGameState>.Instance as T;
    }

    public RespawnSystem GetRespawnSystem()
    {
        return respawnSystem;
    }

    /// <summary>
    /// Sets this players minimap icon for the minimap
    /// </summary>
    /// <param name="defaultMinimapIcon"></param>
    public void SetDefaultMinimapIcon(Sprite defaultMinimapIcon)
    {
        // The shown icon is swapped only if it still equals the old default, so a temporary icon
        // set with SetMinimapIcon stays until ResetMinimapIcon. For example: with default D1
        // shown, setting D2 shows D2; with a custom icon C shown, D2 is stored but C stays.
        Sprite lastMinimapIcon = this.defaultMinimapIcon;
        this.defaultMinimapIcon = defaultMinimapIcon;

        if (minimapIcon && minimapIcon.GetIconSprite() == lastMinimapIcon)
            minimapIcon.SetIcon(defaultMinimapIcon, minimapIcon.GetMinimapCategory());
    }

    public void ResetMinimapIcon()
    {
        if(minimapIcon)
        minimapIcon.SetIcon(defaultMinimapIcon, minimapIcon.GetMinimapCategory());
    }

    public void SetClampOnMinimap(bool bClampOnMinimap, PlayerController playerController)
    {
        if(minimapIcon)
        minimapIcon.SetClampToMinimap(bClampOnMinimap, playerController);
    }

    public void SetMinimapIcon(Sprite sprite)
    {
        if(minimapIcon)
        minimapIcon.SetIcon(sprite, minimapIcon.GetMinimapCategory());
    }

    /// <summary>
    /// Removes one occurrence of the handle. It never spawns a free camera; it only lets
    /// ClientFreeCameraSelectPressed send again once no handles remain.
    /// </summary>
    public void EnableFreeCamera(object handle)
    {
        disableFreeCameraHandles.Remove(handle);
    }

    /// <summary>
    /// Adds a block and tears down any active free camera, directly on the server or by request
    /// from a client.
    /// </summary>
    public void DisableFreeCamera(object handle)
    {
        disableFreeCameraHandles.Add(handle);
        if (networkObject.IsServer())
            ServerDestoryFreeCamera();
        else
            ClientDestroyFreeCamera();
    }

    public void SetMainCameraRenderingEnabled(bool bEnabled)
    {
        if (gameplayCamera)
        {
            Camera camera = gameplayCamera.GetCamera();
            if (camera)
            {
                camera.enabled = bEnabled;
            }
        }
    }

    public Sprite GetDefaultMinimapIcon()
    {
        return defaultMinimapIcon;
    }

    /// <summary>
    /// Hides or shows the gameplay, job and gamemode canvases together. The free-camera spawn and
    /// destroy hooks use this to clear and restore the screen.
    /// </summary>
    public void SetAllUIVisible(bool bVisible)
    {
        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (gameplayCanvas)
            {
                gameplayCanvas.gameObject.SetActive(bVisible);
            }

            UIPlayerBasedJobCanvas jobCanvas = playerBasedUI.GetUIJobCanvas();
            if (jobCanvas)
            {
                jobCanvas.gameObject.SetActive(bVisible);
            }

            UIPlayerBasedGamemodeCanvas uiGamemodeCanvas = playerBasedUI.GetUIGamemodeCanvas();
            if (uiGamemodeCanvas)
            {
                uiGamemodeCanvas.gameObject.SetActive(bVisible);
            }
        }
    }

    /// <summary>
    /// Shows or hides the minimap on the game canvas. This is separate from SetMinimapDisabled,
    /// which works by handle count.
    /// </summary>
    public void SetMinimapVisible(bool bVisible)
    {
        if (!bMinimapSupported)
        {
            return;
        }

        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas uiGamePlayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (uiGamePlayCanvas)
            {
                UIPlayerBasedGameplayGameCanvas gameCanvas = uiGamePlayCanvas.GetGameCanvas();
                if (gameCanvas)
                {
                    if (bVisible)
                    {
                        gameCanvas.ShowMinimap();
                    }
                    else
                    {
                        gameCanvas.HideMinimap();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only the first disable and the last enable reach the UI; further handles just change the
    /// count. The count still changes when the minimap is unsupported or the UI is missing, and
    /// then nothing else happens.
    /// </summary>
    public void SetMinimapDisabled(object handle, bool bDisabled)
    {
        if (bDisabled)
        {
            minimapDisabledHandles.Add(handle);
            if (minimapDisabledHandles.Count != 1)
                return;
        }
        else
        {
            minimapDisabledHandles.Remove(handle);
            if (minimapDisabledHandles.Count != 0)
                return;
        }

        if (!bMinimapSupported)
        {
            return;
        }

        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas uiGamePlayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (uiGamePlayCanvas)
            {
                UIPlayerBasedGameplayGameCanvas gameCanvas = uiGamePlayCanvas.GetGameCanvas();
                if (gameCanvas)
                {
                    UIGameplayMinimap minimap = gameCanvas.GetMinimap();
                    if (minimap)
                    {
                        minimap.SetDisabledVisible(bDisabled);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The handle is passed straight to the game canvas and nothing is tracked here, so a lock made
    /// before the UI exists is not replayed later.
    /// </summary>
    public void LockMinimap(object handle)
    {
        if (!bMinimapSupported)
        {
            return;
        }

        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas uiGamePlayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (uiGamePlayCanvas)
            {
                UIPlayerBasedGameplayGameCanvas gameCanvas = uiGamePlayCanvas.GetGameCanvas();
                if (gameCanvas)
                {
                    gameCanvas.LockMinimap(handle);
                }
            }
        }
    }

    public void UnlockMinimap(object handle)
    {
        if (!bMinimapSupported)
        {
            return;
        }

        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas uiGamePlayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (uiGamePlayCanvas)
            {
                UIPlayerBasedGameplayGameCanvas gameCanvas = uiGamePlayCanvas.GetGameCanvas();
                if (gameCanvas)
                {
                    gameCanvas.UnlockMinimap(handle);
                }
            }
        }
    }

    public SavePlayerSettingsData GetPlayerSettings()
    {
        return playerSettingsData;
    }

    public int GetPlayerSaveSelectedSlot()
    {
        return playerSaveSelectedSlot;
    }

    public CameraFocus GetCurrentCameraFocus()
    {
        return currentCameraFocus;
    }

    public ModPlayerController GetModPlayerController()
    {
        return modController;
    }

    #endregion

    /// <summary>
    /// Unity calls this in the editor when the component is added or reset. It adds a
    /// PlayerControllerInteractor, which RequireComponent does not enforce, so that component can
    /// still be removed.
    /// </summary>
    private void Reset()
    {
        if (GetComponent<PlayerControllerInteractor>() == null)
        {
            gameObject.AddComponent<PlayerControllerInteractor>();
        }
    }
}
