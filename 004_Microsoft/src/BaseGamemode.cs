/*
 * Drives the server side of a game mode: it spawns one player controller per connected player, the
 * shared game state and scene managers, and it spawns, respawns or removes player characters.
 * Awake caches the network manager and, once persistent content has loaded, fills in any prefabs
 * left unset. Start then, on the server only, spawns controllers, local players, the game state
 * and managers in that order. Player connects and disconnects add or destroy controllers through
 * static events held only while enabled. Character spawning passes through overloads that resolve
 * a spawn point and report null to the callback when the controller, spawn point or transform is
 * missing.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using HawkNetworking;

[DisallowMultipleComponent]
[DefaultExecutionOrder(10000)]
public abstract class BaseGamemode : MonoBehaviour {

    [Header("Base")]
    [SerializeField]
    protected BaseGameState gameStatePrefab;
    [SerializeField]
    protected PlayerController playerControllerPrefab;
    [SerializeField]
    protected PlayerCharacterSpawnPoint editorFakeTransformSpawn;

    /// <summary>
    /// Set only inside SpawnGameState's spawn callback and null until then; a non-null value stops
    /// SpawnGameState from spawning a second one.
    /// </summary>
    protected BaseGameState gameState;

    protected HawkNetworkManager networkManager;

    protected virtual void Awake() {
        
        networkManager = HawkNetworkManager.DefaultInstance;

        // Pre initializing the particle manager.
        UnitySingleton<ParticleManager>.TouchInstance();


        // Inspector-assigned prefabs are kept; only unset ones are replaced with defaults from the
        // loaded content.
        UnitySingleton<PersistentContentManager>.Instance.AwaitLoad(() => {

            if (!playerControllerPrefab) {
                playerControllerPrefab = GetDefaultPlayerControllerPrefab();
            }

            if (!gameStatePrefab) {
                gameStatePrefab = UnitySingleton<PersistentContentManager>.Instance.GetBaseGameState();
            }
        });
    }
    
    protected virtual void Start() {

        if (networkManager && networkManager.IsServer()) {

            // Controllers are spawned before the game state so SpawnGameState can hand the state
            // to each of them; a controller that joins later gets it in
            // SpawnPlayerController_Internal instead.
            UnitySingleton<PersistentContentManager>.Instance.AwaitLoad(() => {
                SpawnAllPlayerControllers();
                UnitySingleton<LocalPlayerManager>.Instance.ServerSpawnAllLocalPlayers();
                SpawnGameState();
                SpawnManagers();
            });
            
        }
    }

    protected virtual void SpawnManagers() {
        
        NetworkPrefab.SpawnNetworkPrefab("Game/Prefabs/Manager/NotificationManager.prefab", null, null, null, null, true, false, false, true);

        // Unlike the other two managers, the reward manager is spawned only when its singleton
        // reports no instance.
        if (!UnitySingleton<RewardManager>.Instance) {
            NetworkPrefab.SpawnNetworkPrefab("Game/Prefabs/Manager/RewardManager.prefab", null, null, null, null, true, false, false, true);
        }

        NetworkPrefab.SpawnNetworkPrefab("Arcade/Sandbox/Prefabs/Manager/SandboxManager.prefab", null, null, null, null, true, false, false, true);

    }

    protected virtual void OnEnable() {
        // These are static events, so subscribing here and removing them in OnDisable keeps a
        // disabled or destroyed gamemode from handling connections.
        WobblyNetworkManager.onServerPlayerConnected += OnServerPlayerConnected;
        WobblyNetworkManager.onServerPlayerDisconnected += OnServerPlayerDisconnected;
    }

    protected virtual void OnDisable() {
        WobblyNetworkManager.onServerPlayerConnected -= OnServerPlayerConnected;
        WobblyNetworkManager.onServerPlayerDisconnected -= OnServerPlayerDisconnected;
    }

    protected virtual void Update() {

    }

    protected virtual void GameStateStarted(BaseGameState baseGameState) {

    }

    protected virtual void OnDestroy() {

        // Teardown destroys every controller's network object and then the game state's, touching
        // the GameInstance only when it already exists.
        if (UnitySingleton<GameInstance>.InstanceExists) {
            UnitySingleton<GameInstance>.Instance.IteratePlayerControllers((x) => {
                x.networkObject.Destroy();
            });
        }

        if (gameState && gameState.networkObject != null) {
            gameState.networkObject.Destroy();
        }

    }

    private void SpawnAllPlayerControllers() {

        if (!IsServer()) {
            return;
        }

        if (networkManager) {
            // One controller per connected player with local player id 0;
            // SpawnPlayerController_Internal skips any player who already has one.
            networkManager.IteratePlayers((player) => {
                SpawnPlayerController(player);
            });
        }
    }

    private void SpawnGameState() {

        if (!IsServer() || gameState) {
            return;
        }
            
        if (gameStatePrefab) {
            NetworkPrefab.SpawnNetworkPrefab(gameStatePrefab.gameObject, (x) => {
                gameState = x as BaseGameState;
            }, null, null, null, true, false, false, true);

            // After the state is spawned the subclass hook runs, then every existing controller is
            // told the state is ready.
            GameStateStarted(gameState);

            UnitySingleton<GameInstance>.Instance.IteratePlayerControllers((x) => {
                x.ServerGameStateReady(gameState);
            });
        }
    }

    public virtual void SpawnPlayerController(HawkNetworking.HawkConnection player, Action<PlayerController> onSpawned = null, int localPlayerid = 0) {
        SpawnPlayerController_Internal(player, onSpawned, localPlayerid);
    }

    protected void SpawnPlayerController_Internal(HawkNetworking.HawkConnection player, Action<PlayerController> onSpawned = null, int localPlayerid = 0, uint? awaitingNetworkid = null) {

        // Reports null and spawns nothing off the server, or when a controller already exists for
        // this connection and local player id, which prevents duplicates.
        if (!IsServer() || UnitySingleton<GameInstance>.Instance.GetPlayerController(player, localPlayerid)) {
            if (onSpawned != null) onSpawned(null);
            return;
        }

        if (playerControllerPrefab) {

            // The callback wires the death event, sets the local player id and runs the subclass
            // hook before passing on the game state if it already exists. A spawned object that is
            // not a PlayerController reaches onSpawned as null.
            HawkNetworkManager.DefaultInstance.InstantiateNetworkPrefab(playerControllerPrefab.gameObject, (spawned) => {

                PlayerController player = spawned as PlayerController;
                if (player) {
                    player.onServerPlayerDied += OnServerPlayerDied;

                    player.SetLocalPlayerid(localPlayerid);

                    OnSpawnedPlayerController(player);

                    if (gameState) {
                        player.ServerGameStateReady(gameState);
                    }
                }

                if (onSpawned != null) onSpawned(player);
            }, null, null, player, false, null, awaitingNetworkid);
        }
        else {
            if (onSpawned != null) onSpawned(null);
        }
    }

    public void SpawnPlayerCharacter(PlayerController playerController, Action<PlayerCharacter> onSpawned = null, bool bOwnerFocus = true) {

        if (!playerController) {
            if(onSpawned != null) onSpawned(null);
            return;
        }

        // GetPlayerSpawnPoint returns null in this class, so without an override this overload
        // always reports null.
        PlayerCharacterSpawnPoint spawnPoint = GetPlayerSpawnPoint(playerController);
        if (spawnPoint) {
            SpawnPlayerCharacter(playerController, onSpawned, spawnPoint, bOwnerFocus);
        }
        else {
            if (onSpawned != null) onSpawned(null);
        }
    }

    public virtual void SpawnPlayerCharacter(PlayerController playerController, Action<PlayerCharacter> onSpawned, Transform playerSpawn, bool bOwnerFocus = true, PlayerCharacter playerCharacterPrefab = null) {
        SpawnPlayerCharacter_Internal(playerController, onSpawned, playerSpawn, bOwnerFocus, playerCharacterPrefab);
    }

    protected void SpawnPlayerCharacter_Internal(PlayerController playerController, Action<PlayerCharacter> onSpawned, Transform playerSpawn, bool bOwnerFocus = true, PlayerCharacter playerCharacterPrefab = null, uint? awaitNetworkid = null) {

        if (playerSpawn) {


            // The character is placed at the transform's position and rotation; the subclass hook
            // runs only for a non-null character, while onSpawned also receives a null result.
            playerController.ServerSpawnPlayerCharacter(playerCharacterPrefab, (character) => {

                if (character) {

                    OnSpawnedPlayerCharacter(playerController, character);
                }


                if (onSpawned != null) {
                    onSpawned(character);
                }

            }, playerSpawn.position, playerSpawn.rotation, bOwnerFocus, awaitNetworkid);
        }
        else {
            if (onSpawned != null) onSpawned(null);
        }
    }

    public void SpawnPlayerCharacter(PlayerController playerController, Action<PlayerCharacter> onSpawned, PlayerCharacterSpawnPoint spawnPoint, bool bOwnerFocus = true, PlayerCharacter playerCharacterPrefab = null) {

        if (spawnPoint == null) {

            if (onSpawned != null) onSpawned(null);
            return;
        }

        // Wraps the caller's callback so the spawn point is told about a new character before the
        // caller is.
        SpawnPlayerCharacter(playerController, (playerCharacter) => {

            if (playerCharacter) {
                spawnPoint.OnPlayerCharacterSpawned(playerCharacter);
            }

            if (onSpawned != null) onSpawned(playerCharacter);
        }, spawnPoint.GetSpawnTransform(), bOwnerFocus, playerCharacterPrefab);
    }

    public void RespawnPlayerCharacter(PlayerController playerController, int respawnOption = -1, Action<PlayerCharacter> onSpawned = null) {

        // Nothing happens, and onSpawned is not called, for a null controller or when respawning
        // is not allowed, which is always the case in this class.
        if (!playerController) {
            return;
        }

        if (!IsRespawningAllowed()) {
            return;
        }

        RespawnPlayerCharacter_Internal(playerController, respawnOption, onSpawned);

    }

    protected virtual void RespawnPlayerCharacter_Internal(PlayerController playerController, int respawnOption, Action<PlayerCharacter> onSpawned = null) {

        RespawnSystem respawnSystem = playerController.GetRespawnSystem();
        RespawnOption opt = null;

        if (respawnSystem) {
            // An option from the respawn system takes priority and performs the respawn itself;
            // onSpawned is not handed to it, so in this method the caller's callback runs only on
            // the spawn-point path below.
            opt = respawnSystem.GetAvaliableRespawnOption(playerController, respawnOption);
        }

        if (opt) {
            opt.RespawnPlayer(this, playerController);
        }
        else {
            PlayerCharacterSpawnPoint spawnPoint = GetPlayerRespawnPoint(playerController);
            RespawnPlayerCharacter(playerController, spawnPoint, true, onSpawned);
        }
    }

    public void RespawnPlayerCharacter(PlayerController playerController, PlayerCharacterSpawnPoint spawnPoint, bool bOwnerFocus = true, Action<PlayerCharacter> onSpawned = null) {

        if (!playerController) {
            return;
        }

        if (!IsRespawningAllowed()) {
            return;
        }

        // The old character is removed with vanish set and no kill event before the new one is
        // placed at the spawn point.
        DestroyPlayerCharacter(playerController, false, true);
        SpawnPlayerCharacter(playerController, onSpawned, spawnPoint, bOwnerFocus);
    }

    public void DestroyPlayerCharacter(PlayerController playerController, bool bInvokeKillEvent = false, bool bVanish = false) {

        if (!playerController) {
            return;
        }

        playerController.ServerDestoryPlayerCharacter(bInvokeKillEvent, bVanish);
    }

    public void SpawnAllPlayerCharacters() {
        IteratePlayerControllers((x) => {
            // Each character is placed at the point from GetPlayerSpawnPoint; with none, nothing
            // is spawned for that controller.
            SpawnPlayerCharacter(x);
        });
    }

    /// <summary>
    /// Uses the defaults, so characters are removed with no kill event and no vanish.
    /// </summary>
    public void DestroyAllPlayerCharacters() {
        IteratePlayerControllers((x) => {
            DestroyPlayerCharacter(x);
        });
    }
    #region InputControls

    public void DisablePlayersGameplayInput(bool bReset = false) {
        // Applies DisablePlayerGameplayInput to every controller the GameInstance holds, with the
        // same reset flag.
        UnitySingleton<GameInstance>.Instance.IteratePlayerControllers((x) => {
            DisablePlayerGameplayInput(x, bReset);
        });
    }

    public void EnablePlayersGameplayInput() {
        UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(EnablePlayerGameplayInput);
    }

    public void DisablePlayerGameplayInput(PlayerController playerController, bool bReset = false) {
        if (playerController) {
            // The null-conditional call skips controllers without an input manager; this gamemode
            // is passed as the first argument and bReset goes to the transform-input reset flag.
            playerController.GetPlayerControllerInputManager()?.DisableGameplayInput(this, bResetTransformInput: bReset);
        }
    }
    public void EnablePlayerGameplayInput(PlayerController playerController) {
        if (playerController) {
            playerController.GetPlayerControllerInputManager()?.EnableGameplayInput(this);
        }
    }
    #endregion

    #region Events

    protected virtual void OnServerPlayerDied(PlayerController playerController, PlayerCharacter playerCharacter) {

    }

    protected virtual void OnSpawnedPlayerCharacter(PlayerController playerController, PlayerCharacter playerCharacter) {

    }

    protected virtual void OnSpawnedPlayerController(PlayerController playerController) {

    }

    protected virtual void OnDestroyedPlayerController(PlayerController playerController) {

    }

    protected virtual void OnServerPlayerConnected(HawkNetworking.HawkConnection player) { 
        SpawnPlayerController(player);
    }
    protected virtual void OnServerPlayerDisconnected(HawkNetworking.HawkConnection player) {

        if (UnitySingleton<GameInstance>.InstanceExists) {
            UnitySingleton<GameInstance>.Instance.IteratePlayerControllers((x) => {

                // Destroys every controller owned by the leaving connection, which covers each
                // local player sharing it; the hook runs first so subclasses still see a live
                // controller.
                if (x.networkObject.GetOwner() == player) {
                    OnDestroyedPlayerController(x);
                    x.networkObject.Destroy();
                }
            });
        }
    }

    #endregion

    protected virtual PlayerController GetDefaultPlayerControllerPrefab() {
        return UnitySingleton<PersistentContentManager>.Instance.GetDefaultPlayerControllerPrefab();
    }

    #region Getters

    public BaseGameState GetBaseGameState() {
        return gameState;
    }
    public bool IsNetworkConnected() {
        return networkManager.IsConnected();
    }
    public bool IsServer() {
        return networkManager.IsServer();
    }
    public bool IsFakeEditorServer() {
        return WobblyNetworkManager.Instance.GetServerType() == WobblyNetworkManager.ServerType.EditorFakeServer;
    }

    public List<PlayerController> GetPlayerControllers() {
        return UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
    }
    public void IteratePlayerControllers<T>(Action<T> expression) where T : PlayerController {
        UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(expression);
    }
    public void IteratePlayerControllers(Action<PlayerController> expression) {
        UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(expression);
    }

    public void IteratePlayerCharacters(Action<PlayerCharacter> expression) {
        UnitySingleton<GameInstance>.Instance.IteratePlayerCharacters(expression);
    }

    public List<PlayerCharacter> GetPlayerCharacters() {
        return UnitySingleton<GameInstance>.Instance.GetPlayerCharacters();
    }

    /// <summary>
    /// False here, so both RespawnPlayerCharacter overloads do nothing unless a subclass returns
    /// true.
    /// </summary>
    public virtual bool IsRespawningAllowed() {
        return false;
    }

    protected PlayerCharacterSpawnPoint GetFakeEditorSpawnPoint() {
        return editorFakeTransformSpawn;
    }

    protected virtual PlayerCharacterSpawnPoint GetPlayerSpawnPoint(PlayerController playerController) {

        // The base class has no spawn point; subclasses supply one.
        return null;
    }

    protected virtual PlayerCharacterSpawnPoint GetPlayerRespawnPoint(PlayerController playerController) {

        // Respawns use the same point as first spawns unless overridden.
        return GetPlayerSpawnPoint(playerController);
    }
    #endregion

    protected virtual void OnDrawGizmos() {
        GizmosDrawFakeEditorSpawnPoint();
    }

    private void GizmosDrawFakeEditorSpawnPoint() {
        if (editorFakeTransformSpawn) {
            Gizmos.color = Color.magenta;

            // Raised half a unit so the one-unit cube rests on the spawn position rather than
            // being centred on it.
            Gizmos.DrawCube(editorFakeTransformSpawn.GetSpawnTransform().position + Vector3.up * 0.5f, Vector3.one);
        }
    }
}
