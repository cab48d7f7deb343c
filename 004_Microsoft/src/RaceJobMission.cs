/*
 * Runs a vehicle race as a job mission. On the server, StartJob checks the setup, records where
 * each racer stood, spawns a vehicle for each racer at a start point and freezes the vehicles
 * until the countdown component signals it has finished; that signal also starts the timer. The
 * child track reports checkpoint hits, and OnPlayerReachedNodeIndex moves each racer's stat
 * forward in node and lap order, completes the job after the final lap, and sends that racer's
 * owner the nodes to highlight. playerRaceStat, racerVehicles and completedControllers are keyed
 * by controller and shared by these paths. ServerJobFinished clears a racer's entries, moves the
 * player out and despawns the vehicle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(JobMissionTimer))]
[RequireComponent(typeof(RaceJobMissionStartCountdown))]
public class RaceJobMission : JobMission
{
    /// <summary>
    /// Number of full passes over the track; the job completes only when the last node is reached
    /// on lap number laps.
    /// </summary>
    [Range(1, 5)]
    [SerializeField] private int laps = 1;
    /// <summary>
    /// RPC id assigned in RegisterRPCs and used by ClientUpdateCurrentNode to reach
    /// ClientDisplayNode.
    /// </summary>
    private byte RPC_CLIENT_UPDATE_NODE;
    [SerializeField] private bool bTeleportPlayerBackWhenFinished = true;
    [SerializeField] [FMODUnity.EventRef] private string racingCheckPointSound = "event:/UI/UI_Racing_Checkpoint";
    [SerializeField] private bool bUseIndestructableSystem = true;
    [SerializeField] private bool bRandomVehicleColors = true;
    [SerializeField] private Transform playerStartPoints;
    [SerializeField] private PlayerVehicle defaultVehicle;
    [SerializeField] private PlayerCharacterSpawnPoint overrideFailSpawnPoint;
    [SerializeField] private PlayerCharacterSpawnPoint overrideSuccessSpawnPoint;
    /// <summary>
    /// Per-racer progress and starting pose, created in StartJob only when the controller has a
    /// player transform; a racer without an entry ignores checkpoint hits.
    /// </summary>
    private Dictionary<PlayerController, RaceJobPlayerStat> playerRaceStat = new Dictionary<PlayerController, RaceJobPlayerStat>();
    /// <summary>
    /// Filled from the spawn callback, so a racer appears here only once their vehicle exists; used
    /// for locking, destruction lookup and cleanup.
    /// </summary>
    private Dictionary<PlayerController, PlayerVehicle> racerVehicles = new Dictionary<PlayerController, PlayerVehicle>();
    /// <summary>
    /// Marks racers that completed, so ServerJobFinished can tell success from failure.
    /// </summary>
    private List<PlayerController> completedControllers = new List<PlayerController>();
    private RaceJobTrack track;
    /// <summary>
    /// Index of the final checkpoint; a lap ends on reaching it rather than by wrapping past the
    /// node count.
    /// </summary>
    private short lastNodeIndex = 0;
    private JobMissionTimer jobTimer;
    private RaceJobMissionStartCountdown startCountdown;
    protected override void Awake()
    {
        base.Awake();

        // One racer slot per child of playerStartPoints, or zero when it is unset.
        SetMaxPlayers((uint)(playerStartPoints != null ? playerStartPoints.childCount : 0));
        track = GetComponentInChildren<RaceJobTrack>();
        if (track)
        {
            track.onPlayerReachedNodeIndex += OnPlayerReachedNodeIndex;
            // The track may fill its node array here, before its own Awake, so this value is ready
            // at once.
            lastNodeIndex = track.GetLastNodeIndex();
        }
        
        jobTimer = GetComponent<JobMissionTimer>();
        startCountdown = GetComponent<RaceJobMissionStartCountdown>();
    }
    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_UPDATE_NODE = networkObject.RegisterRPC(ClientDisplayNode);
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        SetRacersIndestructable(false);
    }
    protected override void ServerUpdate()
    {
        base.ServerUpdate();
    }
    /// <summary>
    /// Accepts a hit only on the server, only from a racer with a stat, and only on the node they
    /// must reach next, so skipped or repeated checkpoints are ignored. Example with laps 2 and
    /// lastNodeIndex 4: reaching node 4 on lap 1 sets lap 2 and next node 0; reaching node 4 on lap
    /// 2 completes the job.
    /// </summary>
    void OnPlayerReachedNodeIndex(int nodeIndex, PlayerCharacter character)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (playerRaceStat.TryGetValue(character.GetPlayerController(), out RaceJobPlayerStat stat))
        {
            if (stat.nextNodeIndex == nodeIndex)
            {
                if (stat.lap <= laps)
                {
                    if (stat.nextNodeIndex == lastNodeIndex)
                    {
                        if (stat.lap == laps)
                        {
                            ServerJobCompleted(character.GetPlayerController());
                        }
                        else
                        {
                            stat.lap++;
                            stat.nextNodeIndex = 0;
                        }

                    }
                    else
                    {
                        stat.nextNodeIndex++;
                    }

                    // The progress timestep is stamped after the stat advances, so the timer below
                    // is set from the moment of this checkpoint.
                    var mgr = HawkNetworking.HawkNetworkManager.DefaultInstance;
                    if (mgr)
                    {
                        stat.timestep = mgr.GetTimestep();
                    }

                    // Sent on completion too, so the finishing racer's display updates.
                    ClientUpdateCurrentNode(character.GetPlayerController());

                    if (jobTimer)
                    {
                        // Set the race timer based on the time the player finished
                        jobTimer.SetStartTimestep(character.GetPlayerController(), stat.timestep);
                    }
                }
            }
        }
    }
    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        base.StartJob(jobDispensor, controllers);

        // Fails when the vehicle or start points are missing, or when there are more controllers
        // than start points.
        if (!defaultVehicle || !playerStartPoints || controllers.Count > playerStartPoints.childCount)
        {
            ServerJobFailed("Job not setup properly");
            return;
        }
        // Controller i always takes start child i, which the count check above keeps in range.
        for (int i = 0; i < controllers.Count; i++)
        {
            Transform playerTransform = controllers[i].GetPlayerTransform();
            if (playerTransform)
            {
                // Dictionary.Add throws if the same controller appears twice in the list.
                playerRaceStat.Add(controllers[i], new RaceJobPlayerStat(playerTransform.position, playerTransform.rotation));
            }
            // The vehicle is registered in racerVehicles from the spawn callback, so the lock and
            // indestructible calls below only reach vehicles already registered at that moment.
            PlacePlayerInVehicleAtPoint(controllers[i], playerStartPoints.GetChild(i));
            // The initial flag tells clients not to play the checkpoint sound.
            ClientUpdateCurrentNode(controllers[i], true);
        }

        if (startCountdown)
        {
            startCountdown.StartCoundown();
            startCountdown.onCountdownFinished += OnStartCountdownFinished;
        }

        if (jobTimer)
        {
            // Stop the timer until the countdown has finished
            jobTimer.ServerSetRunning(false, false);
        }

        // Prevent the player from moving until the countdown has finished
        SetRacersAllowedMovement(false);
        SetRacersIndestructable(true);
    }
    public override void ServerJobStarted(PlayerController playerController)
    {
        base.ServerJobStarted(playerController);

        // A racer whose player is destroyed quits the job; this handler is removed in
        // ServerJobFinished.
        playerController.onServerPlayerDestroyed += OnServerPlayerdDestroyed;
    }
    public override void ServerJobCompleted(PlayerController playerController)
    {
        // The racer is marked before base handling runs, so finishing logic reached from it sees
        // the completion.
        completedControllers.Add(playerController);
        base.ServerJobCompleted(playerController);
    }
    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);

        playerController.onServerPlayerDestroyed -= OnServerPlayerdDestroyed;

        RaceJobPlayerStat controllerRaceStat = null;
        // The stat is read before removal because its start pose is needed further down.
        playerRaceStat.TryGetValue(playerController, out controllerRaceStat);
        playerRaceStat.Remove(playerController);

        if (playerRaceStat != null)
        {
            playerRaceStat.Remove(playerController);
        }

        PlayerCharacterSpawnPoint spawnPoint = null;
        // Remove returns true only when the racer was marked, so one call both tests and clears
        // the mark.
        if (completedControllers.Remove(playerController))
        {
            // Player completed the race, use the overrid success spawn point if there is one, else just leave them in their current vehicle
            spawnPoint = overrideSuccessSpawnPoint;
        }
        else
        {
            // Player failed, use the fail spawn point if there is one, else just leave them in their current vehicle
            spawnPoint = overrideFailSpawnPoint;
        }

        if (racerVehicles.TryGetValue(playerController, out PlayerVehicle vehicle))
        {
            racerVehicles.Remove(playerController);

            var enterExitAction = vehicle.GetActionEnterExitInteract();
            if (enterExitAction)
            {
                // The player is ejected when they will be moved: either teleport-back is on and a
                // dispenser is set, or a spawn point override exists.
                if ((jobDispensor && bTeleportPlayerBackWhenFinished) || spawnPoint)
                {
                    // Kick the player character out of the vehicle so they spawn outside of it when respawned
                    enterExitAction.RequestExit(playerController);
                }
                // Kick everyone else to make sure none of the  bots are stuck inside the vehicle once players are termporarily forced to spawn outside
                enterExitAction.EvacuateAll();

                enterExitAction.SetInteractable(false);
            }


            if ((jobDispensor && bTeleportPlayerBackWhenFinished) || spawnPoint)
            {
                PlayerCharacter character = playerController.GetPlayerCharacter();
                if (character)
                {
                    // A usable spawn point goes through the game mode respawn; otherwise the
                    // player returns to the pose recorded when the job started, and to nothing if
                    // no stat was recorded.
                    if (spawnPoint && spawnPoint.GetSpawnTransform())
                    {
                        var gameMode = UnitySingleton<GameInstance>.Instance.GetGamemode();
                        if (gameMode)
                        {
                            gameMode.RespawnPlayerCharacter(playerController, spawnPoint, true, null);
                        }
                    }
                    else
                    {
                        if (controllerRaceStat != null)
                        {
                            character.SetPlayerPositionAndRotation(controllerRaceStat.playerDefaultPosition, controllerRaceStat.playerDefaultRotation);
                        }
                    }
                }
            }

            // Protection is cleared before the vehicle is despawned.
            vehicle.SetIndestructable(this, false);

            VanishComponent.VanishAndDestroy(vehicle.gameObject);

        }
    }
    private void OnServerPlayerdDestroyed(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        QuitJob(playerController);
    }
    void OnStartCountdownFinished()
    {
        if (jobTimer)
        {
            // Start the timer when the countdown has finished
            jobTimer.ServerSetRunning(true);
        }

        // Allow the player to move
        SetRacersAllowedMovement(true);
    }
    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);

        if (track)
        {
            track.DisplayNode(playerController);
        }
    }
    /// <summary>
    /// Example with 5 nodes, lastNodeIndex 4 and the racer on the final lap with next node 3: the
    /// values 3, 4 and 0 become 3, -1, -1 with finish 4, so node 3 shows as next and node 4 shows
    /// as finish.
    /// </summary>
    void ClientUpdateCurrentNode(PlayerController playerController, bool bInitial = false)
    {
        if (!track)
        {
            return;
        }

        if (playerRaceStat.TryGetValue(playerController, out RaceJobPlayerStat stat))
        {
            short nodeCount = track.GetNodeCount();

            // Despite its name, this holds the node the racer must reach next; the two after it
            // wrap to 0 past the node count.
            short prevNodeIndex = (short)stat.nextNodeIndex;
            short nextNodeIndex = (short)(prevNodeIndex + 1);
            if (nextNodeIndex >= nodeCount)
            {
                nextNodeIndex = 0;
            }
            short secondNodeIndex = (short)(nextNodeIndex + 1);
            if (secondNodeIndex >= nodeCount)
            {
                secondNodeIndex = 0;
            }
            short finishNodeIndex = -1;

            // On the final lap, wrapped indices are dropped so nothing past the finish is shown,
            // and the last node moves into the finish slot.
            if (stat.lap == laps)
            {
                if (nextNodeIndex < prevNodeIndex)
                {
                    nextNodeIndex = -1;
                }
                if (secondNodeIndex < prevNodeIndex)
                {
                    secondNodeIndex = -1;
                }

                if (secondNodeIndex == lastNodeIndex)
                {
                    finishNodeIndex = lastNodeIndex;
                    secondNodeIndex = -1;
                }
                else if (nextNodeIndex == lastNodeIndex)
                {
                    finishNodeIndex = lastNodeIndex;
                    nextNodeIndex = -1;
                }
                else if (prevNodeIndex == lastNodeIndex)
                {
                    finishNodeIndex = lastNodeIndex;
                    prevNodeIndex = -1;
                }
            }

            // Sent only to the controller's owner; the field order here must match the reads in
            // ClientDisplayNode.
            networkObject.SendRPC(RPC_CLIENT_UPDATE_NODE, playerController.networkObject.GetOwner(), prevNodeIndex, nextNodeIndex, secondNodeIndex, finishNodeIndex, playerController.networkObject.GetNetworkID(), bInitial);
        }
    }
    private void PlacePlayerInVehicleAtPoint(PlayerController playerController, Transform startPoint)
    {
        if (!playerController || !startPoint)
        {
            return;
        }

        var interactor = playerController.GetPlayerControllerInteractor();
        if (interactor)
        {
            // A player already in a vehicle or other entered action is asked to exit before the
            // race vehicle is spawned for them.
            if (interactor.HasEnteredAction())
            {
                // Kick the car first
                interactor.GetEnteredAction().RequestExit(playerController);
            }

            NetworkPrefab.SpawnNetworkPrefab(defaultVehicle.gameObject, (x) => {

                if (x is PlayerVehicle playerVehicle)
                {
                    NetworkPrefab.DespawnObjectsAround(x.gameObject);
                    // Destroying a racer vehicle fails that racer's job through OnRacerDestroyed.
                    playerVehicle.onDestroy.AddCallback(OnRacerDestroyed);
                    var enterExitAction = playerVehicle.GetActionEnterExitInteract();
                    if (enterExitAction)
                    {
                        enterExitAction.RequestEnter(playerController);
                    }

                    if (bRandomVehicleColors)
                    {
                        playerVehicle.gameObject.AddComponent<PlayerVehicleCustomizeColourRnd>();
                    }

                    // Add throws if this controller already has a registered vehicle.
                    racerVehicles.Add(playerController, playerVehicle);

                    OnVehicleSpawned(playerVehicle);
                }

            }, startPoint.position, startPoint.rotation);
        }
    }
    /// <summary>
    /// Hook for subclasses to adjust each race vehicle after it is registered; it does nothing
    /// here.
    /// </summary>
    protected virtual void OnVehicleSpawned(PlayerVehicle playerVehicle)
    {

    }
    /// <summary>
    /// Finds the owner by linear search over racerVehicles and fails only the first match.
    /// </summary>
    void OnRacerDestroyed(HawkNetworking.HawkNetworkBehaviour vehicle)
    {
        foreach (var pair in racerVehicles)
        {
            if (pair.Value == vehicle && pair.Key)
            {
                ServerJobFailed(pair.Key, "Vehicle Destroyed");
                break;
            }
        }
    }
    private void ClientDisplayNode(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        // Reads four 16-bit indices, then a network id, then the initial flag, in the order
        // ClientUpdateCurrentNode sends them.
        short prevNodeIndex = reader.ReadInt16();
        short nextNodeIndex = reader.ReadInt16();
        short secondNodeIndex = reader.ReadInt16();
        short finishNodeIndex = reader.ReadInt16();
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (playerController && playerController.IsLocal())
        {
            if (track)
            {
                // The indices are passed on in order, so the racer's target node takes the next
                // material and the two after it take the second and third materials.
                track.DisplayNode(playerController, prevNodeIndex, nextNodeIndex, secondNodeIndex, finishNodeIndex);
            }

            bool bInitial = reader.ReadBoolean();
            if (!bInitial)
            {
                // Play sound when at checkpoint
                FMODUnity.RuntimeManager.PlayOneShot(racingCheckPointSound);
            }
        }
    }
    private void SetRacersAllowedMovement(bool bAllowedMovement)
    {
        foreach (var pair in racerVehicles)
        {
            if (pair.Value)
            {
                // The lock is applied with this mission as its source.
                pair.Value.SetLockMovement(this, !bAllowedMovement);
            }
        }
    }
    private void SetRacersIndestructable(bool bIndestructable)
    {
        foreach (var pair in racerVehicles)
        {
            if (pair.Value)
            {
                // Vehicles are made indestructible only when bUseIndestructableSystem is set;
                // clearing always passes false.
                pair.Value.SetIndestructable(this, bIndestructable && bUseIndestructableSystem);
            }
        }
    }
    public override HawkNetworking.IHawkMessage GetJobInformationMessage()
    {
        return null;
    }
    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        Gizmos.color = Color.blue;
        if (playerStartPoints != null)
        {
            // Each start point is drawn as a unit cube lifted half a unit so it sits on the
            // ground.
            foreach (Transform transform in playerStartPoints)
            {
                if (transform)
                {
                    Gizmos.DrawWireCube(transform.position + Vector3.up * 0.5f, Vector3.one);
                }
            }
        }
    }
}
