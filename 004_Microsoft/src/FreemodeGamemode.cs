/*
 * Free-roam game mode in which respawning is always allowed and dead players request a respawn
 * straight away. Each new controller waits for scene loading, when a WorldManager exists, and for
 * its save data, then gets a character if it has none. First spawns use a random point of the last
 * bought house, else the start point. Default respawns use the bus stop nearest the character, or
 * a random one, else the start point.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class FreemodeGamemode : BaseGamemode {

    /// <summary>
    /// Options -1 and above go to the base respawn path, which passes the value to the respawn
    /// system; the two negative constants below are handled by this class.
    /// </summary>
    public const int RESPAWN_OPTION_DEFAULT = -1;
    public const int RESPAWN_OPTION_HOME = -2;
    public const int RESPAWN_OPTION_DEFAULT_SPAWN_POINT = -3;


    [SerializeField]
    private PlayerCharacterSpawnPoint playerStartSpawnPoint;


    protected override void OnDestroy() {
        base.OnDestroy();
        // Removes the scene-loading subscription that OnSpawnedPlayerController may have added, so
        // a destroyed gamemode is not called back.
        HawkSceneManager.onFinishedAllSceneLoadingAsync -= OnLoadedScenes;
    }

    protected override void OnSpawnedPlayerController(PlayerController playerController) {
        base.OnSpawnedPlayerController(playerController);

        WorldManager worldManager = UnitySingleton<WorldManager>.Instance;

        // Continues at once when there is no WorldManager, or when all async scene loading is done
        // and its extra scenes are loaded; otherwise it waits for the scene-loading event.
        if ((HawkSceneManager.HasFinishedAllSceneAsyncLoading() && worldManager && worldManager.HasLoadedExtraScenes()) || !worldManager) {
            // finished loading world scenes..
            if (!playerController.HasRecievedSave()) {
                
                // OnPersistentDataLoaded removes this subscription itself, so it runs once per
                // controller.
                playerController.onServerPersistentDataLoaded += OnPersistentDataLoaded;
            }
            else {
                OnPersistentDataLoaded(playerController, playerController.GetPlayerPersistentData());
            }
        }
        else {
            HawkSceneManager.onFinishedAllSceneLoadingAsync += OnLoadedScenes;
        }




    }

    private void OnLoadedScenes() {
        // Unsubscribes first so one loading completion handles all controllers once.
        HawkSceneManager.onFinishedAllSceneLoadingAsync -= OnLoadedScenes;

        foreach (PlayerController playerController in GetPlayerControllers()) {
            if (!playerController.HasRecievedSave()) {
                playerController.onServerPersistentDataLoaded += OnPersistentDataLoaded;
            }
            else {
                OnPersistentDataLoaded(playerController, playerController.GetPlayerPersistentData());
            }
        }
    }

    private void OnPersistentDataLoaded(PlayerController playerController, SavePlayerPersistentData data) {
        playerController.onServerPersistentDataLoaded -= OnPersistentDataLoaded;

        // Skips spawning when a character already exists, so this path adds no second character.
        if (!playerController.GetPlayerCharacter()) {
            SpawnPlayerCharacter(playerController);
        }
    }

    protected override void OnServerPlayerDied(PlayerController playerController, PlayerCharacter playerCharacter) {
        base.OnServerPlayerDied(playerController, playerCharacter);

        // Requests a respawn with the default option (-1).
        playerController.ClientRequestRespawn(FreemodeGamemode.RESPAWN_OPTION_DEFAULT);
    }

    protected override void OnSpawnedPlayerCharacter(PlayerController playerController, PlayerCharacter playerCharacter) {
        base.OnSpawnedPlayerCharacter(playerController, playerCharacter);
    }

    protected override void RespawnPlayerCharacter_Internal(PlayerController playerController, int respawnOption = -1, Action<PlayerCharacter> onSpawned = null) {

        // Example: -1 or 0 goes to the base path; -3 uses the start point when one is set. -2 for
        // a FreemodePlayerController with a last bought house uses a random point of that house;
        // otherwise it falls through to the base path with -2.
        if (respawnOption >= RESPAWN_OPTION_DEFAULT) {
            base.RespawnPlayerCharacter_Internal(playerController, respawnOption, onSpawned);
        }
        else {

            PlayerCharacterSpawnPoint spawnPoint = null;

            FreemodePlayerController fmpc = playerController as FreemodePlayerController;
            
            if (respawnOption == RESPAWN_OPTION_DEFAULT_SPAWN_POINT) {
                spawnPoint = playerStartSpawnPoint;
            } else if ((respawnOption == RESPAWN_OPTION_HOME) && fmpc) {
                if (!spawnPoint) {

                    PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
                    if (playerControllerUnlocker) {

                        BuyableHouse buyableHouse = playerControllerUnlocker.GetLastHouseBrought();

                        if (buyableHouse) {
                            spawnPoint = buyableHouse.GetRndSpawnPoint();
                        }
                    }
                }
            }


            if (spawnPoint) {
                RespawnPlayerCharacter(playerController, spawnPoint, true, onSpawned);
            }
            else {
                base.RespawnPlayerCharacter_Internal(playerController, respawnOption, onSpawned);
            }
        }

    }

    public override bool IsRespawningAllowed() {
        return true;
    }

    /// <summary>
    /// Example: a FreemodePlayerController with a bought house gets a random point of that house;
    /// without one, or for any other controller type, the start spawn point is used.
    /// </summary>
    protected override PlayerCharacterSpawnPoint GetPlayerSpawnPoint(PlayerController playerController) {

        PlayerCharacterSpawnPoint spawnPoint = base.GetPlayerSpawnPoint(playerController);

        FreemodePlayerController freemodePlayerController = playerController as FreemodePlayerController;
        if (freemodePlayerController && !spawnPoint) {

            PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
            if (playerControllerUnlocker) {

                BuyableHouse buyableHouse = playerControllerUnlocker.GetLastHouseBrought();

                if (buyableHouse) {
                    spawnPoint = buyableHouse.GetRndSpawnPoint();
                }
            }
        }


        if (!spawnPoint) {
            spawnPoint = playerStartSpawnPoint;
        }

        return spawnPoint;
    }

    protected override PlayerCharacterSpawnPoint GetPlayerRespawnPoint(PlayerController playerController) {
        // base.GetPlayerSpawnPoint returns null in BaseGamemode, so the bus-stop search runs
        // whenever the controller has an unlocker.
        PlayerCharacterSpawnPoint spawnPoint = base.GetPlayerSpawnPoint(playerController);

        if (!spawnPoint && playerController.GetPlayerControllerUnlocker()) {

            // Scans the scene for bus stops on every respawn and keeps the one closest in
            // straight-line distance to the character, skipping destroyed entries; stops at 12 and
            // 30 units give the one at 12.
            BusStop[] objs = FindObjectsOfType<BusStop>();
            if (objs.Length > 0) {
                PlayerCharacter character = playerController.GetPlayerCharacter();
                if (character) {

                    BusStop bs = null;
                    float dst = float.MaxValue;
                    for (int i = 0; i < objs.Length; i++) {
                        BusStop b = objs[i];
                        if (b) {
                            float f = Vector3.Distance(b.transform.position, character.GetPlayerPosition());
                            if (f < dst) {
                                bs = b;
                                dst = f;
                            }
                        }
                    }

                    if (bs) {
                        spawnPoint = bs.GetSpawnPoint();
                    }

                } else {
                    // Without a character a stop is picked at random; the integer Random.Range
                    // excludes its maximum, so the index stays in range.
                    BusStop bs = objs[UnityEngine.Random.Range(0, objs.Length)];
                    if (bs) {
                        spawnPoint = bs.GetSpawnPoint();
                    }
                }

            }
        }

        // The start spawn point is the last fallback and may itself be null.
        if (!spawnPoint) {
            spawnPoint = playerStartSpawnPoint;
        }

        return spawnPoint;
    }

    protected override void OnDrawGizmos() {
        base.OnDrawGizmos();

        if (playerStartSpawnPoint) {
            Gizmos.color = Color.yellow;

            Gizmos.DrawWireCube(playerStartSpawnPoint.transform.position + Vector3.up * 0.5f, Vector3.one);
        }
    }


}
