/*
 * Runs a cooperative weather-research job. When the job starts, it spawns a drone for each player
 * and asks them to enter it. It also spawns a shuffled set of balloons and tracks the research
 * items those balloons spawn. Each research item that is collected or destroyed updates the shared
 * jobInformation message, which is resent to clients, where it drives minimap icons and the
 * objective text. The job ends when every counted item is resolved, and it fails if any item was
 * destroyed. While the mission lives on the server, a coroutine rotates which child air thermal is
 * switched on, and job teardown waits for the thermals to switch off before calling the base
 * teardown.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

public class WeatherResearchJobMission : JobMission
{
    /// <summary>
    /// Balloons spawned equals this times the starting player count, capped by the number of
    /// balloon spawn points; e.g. 3 players × 5 = 15, but with 12 spawns only 12 are used.
    /// </summary>
    [SerializeField] int spawnBalloonCountPerPlayer = 5;
    /// <summary>
    /// Value of each collected research item; the total is divided by originalPlayerCount in
    /// ServerJobFinished.
    /// </summary>
    [SerializeField] int moneyPerBalloon = 10;
    [EventRef]
    [SerializeField] string collectDevice2D = "event:/UI/UI_WeatherJob_CollectDevice";

    [Header("Weather Drone")]
    [SerializeField] Sprite researchMinimapIcon;
    [SerializeField] Sprite balloonMinimapIcon;
    [SerializeField] AssetReference weatherDronePrefab;
    [SerializeField] Transform[] vehicleSpawnPoints;

    [Header("Text")]
    [SerializeField] LocalizedString jobObjectiveText;

    [Header("Balloon")]
    [SerializeField] AssetReference weatherBalloonPrefab; 
    [SerializeField] Transform[] balloonSpawns;

    /// <summary>
    /// RPC id assigned in RegisterRPCs; OnServerCollectedResearch sends it to the owner of each job
    /// player so they hear the collect sound.
    /// </summary>
    byte RPC_CLIENT_DEVICE_COLLECTED;

    /// <summary>
    /// Shared state returned by GetJobInformationMessage: the success, failure and total counts,
    /// plus the balloon and research network ids that clients turn into minimap icons.
    /// </summary>
    WeatherResearchJobInformation jobInformation = new WeatherResearchJobInformation();

    /// <summary>
    /// Research items still outstanding; entries leave when collected or destroyed, and OnDestroy
    /// unsubscribes from whatever is left.
    /// </summary>
    List<WeatherResearchDynamic> allSpawnedResearch = new List<WeatherResearchDynamic>();
    List<WeatherResearchBalloon> allSpawnedBalloons = new List<WeatherResearchBalloon>();
    /// <summary>
    /// Maps each job player to their drone; the value is null until the asynchronous spawn returns,
    /// and an entry is removed when its drone is destroyed.
    /// </summary>
    Dictionary<PlayerController, PlayerVehicle> playerVehicles = new Dictionary<PlayerController, PlayerVehicle>();

    WeatherResearchAirThermal[] airThermals;

    Coroutine serverSimulateAirThermalCoroutine;
    
    Coroutine destroyJobCoroutine;

    /// <summary>
    /// Fixed at StartJob so that the reward share does not grow when players leave.
    /// </summary>
    int originalPlayerCount = 0;

    protected override void Awake()
    {
        base.Awake();

        // One player slot per drone spawn point.
        maxPlayers = (uint) vehicleSpawnPoints.Length;
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_DEVICE_COLLECTED = networkObject.RegisterRPC(ClientDeviceCollected, RPCValidateMask.None);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Gathered on every peer; only the server runs the rotation coroutine, and
        // DestroyJobCoroutine switches all of them off.
        airThermals = GetComponentsInChildren<WeatherResearchAirThermal>();

        if(networkObject.IsServer())
        {
            serverSimulateAirThermalCoroutine = StartCoroutine(ServerAirThermalSimulate());
        }
    }

    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        base.StartJob(jobDispensor, controllers);

        // lets spawn the balloons
        StartCoroutine(ServerSpawnBalloons(controllers));

        // store the original player count so we can return the same amount of money
        // even if someone leaves half way through
        originalPlayerCount = controllers.Count;

        // Without a valid drone prefab key, no drones spawn and playerVehicles stays empty.
        if (weatherDronePrefab.RuntimeKeyIsValid()) 
        {
            // spawn for players of the job
            for (int i = 0; i < controllers.Count; i++)
            {
                PlayerController controller = controllers[i];
                if (controller)
                {
                    // request exit if they are in a vehicle
                    PlayerControllerInteractor playerControllerInteractor = controller.GetPlayerControllerInteractor();
                    if (playerControllerInteractor && playerControllerInteractor.HasEnteredAction()) 
                    {
                        playerControllerInteractor.ForceRequestExit();
                    }

                    // Added before the asynchronous spawn so the callback can check whether the
                    // player is still tracked; if the entry is gone, the new drone is vanished
                    // instead of assigned.
                    playerVehicles.Add(controller, null);

                    // The modulo wraps around the spawn points; maxPlayers equals their count, so
                    // normally each player gets a distinct point.
                    Transform spawnPoint = vehicleSpawnPoints[i % vehicleSpawnPoints.Length];

                    if(spawnPoint)
                    {
                        NetworkPrefab.SpawnNetworkPrefab(weatherDronePrefab, (obj) =>
                        {
                            if (obj)
                            {
                                // The controller may be destroyed, or the dictionary cleared by
                                // OnDestroy, before the spawn returns; in either case the drone is
                                // discarded.
                                if (controller && playerVehicles.ContainsKey(controller)) 
                                {
                                    PlayerVehicle v = obj as PlayerVehicle;

                                    playerVehicles[controller] = v;

                                    NetworkPrefab.DespawnObjectsAround(obj.gameObject);

                                    if (v) 
                                    {
                                        ActionEnterExitInteract actionEnterExitInteract = v.GetActionEnterExitInteract();
                                        if (actionEnterExitInteract) 
                                        {
                                            actionEnterExitInteract.RequestEnter(controller);
                                        }

                                        // Losing the drone fails the job for its player through
                                        // OnPlayerVehicleDestroyed.
                                        v.onDestroy.AddCallback(OnPlayerVehicleDestroyed);
                                    }
                                }
                                else
                                {
                                    VanishComponent.VanishAndDestroy(obj.gameObject);
                                }
                            }

                        }, spawnPoint.position, spawnPoint.rotation, null, true, true, false, true);
                    }
                }
            }
        }
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);

        if (originalPlayerCount > 0)
        {
            // Integer division truncates, e.g. 7 collected × 10 / 3 original players = 23. Each
            // finishing player gets this share.
            int money = (jobInformation.successfulResearchCount * moneyPerBalloon) / originalPlayerCount;
            RewardManagerInstance.Instance.ServerReward(playerController, RewardType.Money, money);
        }
    }

    void OnPlayerVehicleDestroyed(HawkNetworkBehaviour networkBehaviour)
    {
        // This code handles the issue where the weather drone is destroyed but the controller wasn't despawned so it becomes invalid.
        // We must refer back to ourselves to find the reference to the controller.

        PlayerVehicle vehicle = networkBehaviour as PlayerVehicle;

        if (vehicle)
        {
            // Linear search by value; the break right after Remove stops enumeration of the
            // modified dictionary.
            foreach(var item in playerVehicles)
            {
                if(item.Value == vehicle)
                {
                    // If the controller itself is already destroyed, its entry is left in place,
                    // but the search still stops.
                    if(item.Key)
                    {
                        playerVehicles.Remove(item.Key);
                        ServerJobFailed(item.Key, "Vehicle destroyed");
                    }

                    break;
                }
            }
        }
    }

    IEnumerator ServerSpawnBalloons(List<PlayerController> controllers)
    {
        // randomize spawns
        for (int i = 0; i < balloonSpawns.Length; i++) 
        {
            int randi = Random.Range(0, balloonSpawns.Length);
            var spawn = balloonSpawns[randi];
            balloonSpawns[randi] = balloonSpawns[0];
            balloonSpawns[0] = spawn;
        }

        // The cap keeps balloonSpawns[i] in range in the loop below.
        int maxSpawnCount = Mathf.Min(spawnBalloonCountPerPlayer * controllers.Count, balloonSpawns.Length);
        int spawningCount = 0;

        // Stored as a byte, so a total above 255 wraps.
        jobInformation.researchOutOfCount = (byte)maxSpawnCount;

        if (weatherBalloonPrefab.RuntimeKeyIsValid()) 
        {
            for (int i = 0; i < maxSpawnCount; i++) 
            {
                Transform spawn = balloonSpawns[i];
                if (spawn)
                {
                    // The counter rises before each asynchronous spawn and falls in its callback
                    // even when obj is null, so the WaitUntil below ends once every request has
                    // returned.
                    spawningCount++;
                    NetworkPrefab.SpawnNetworkPrefab(weatherBalloonPrefab, (obj) =>
                    {
                        spawningCount--;

                        if (obj) 
                        {
                            // The mission may be destroyed while a spawn is pending; the late
                            // balloon is then destroyed over the network.
                            if(this) 
                            {
                                WeatherResearchBalloon balloon = obj.GetComponent<WeatherResearchBalloon>();
                                if (balloon) 
                                {
                                    // we manage the spawning of balloons so we can control how many spawn
                                    balloon.SetSpawnResearchUsingChunkSystem(false);
                                    // Research items that the balloon spawns are reported through
                                    // OnServerResearchSpawned, which counts and tracks them.
                                    balloon.onServerResearchSpawned += OnServerResearchSpawned;
                                    allSpawnedBalloons.Add(balloon);

                                    uint networkId = balloon.networkObject.GetNetworkID();
                                    // Clients look these ids up in OnClientJobInformation to
                                    // attach balloon minimap icons.
                                    jobInformation.balloonNetworkIds.Add(networkId);
                                }
                            }
                            else
                            {
                                obj.networkObject.Destroy();
                            }
                        }
                    }, spawn.position, spawn.rotation, null, false, true, false, true);
                }
            }
        }

        // wait until all balloons have spawned
        yield return new WaitUntil(() => spawningCount == 0);

        // 200ms of a grace period to send the job information into the local component creation of the balloons.
        yield return new WaitForSeconds(0.2f);

        // First broadcast after every balloon request has resolved; later updates come from the
        // research handlers.
        ServerSendJobInformation();
    }

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        HawkNetworkManager n = HawkNetworkManager.DefaultInstance;

        // For each id that resolves locally, reuses the existing MinimapIcon or adds one, then
        // reveals it to this player only.
        foreach(uint id in jobInformation.researchNetworkIds)
        {
            HawkNetworkBehaviour b = n.FindNetworkBehaviour(id);
            if(b)
            {
                MinimapIcon icon = b.GetComponent<MinimapIcon>();
                if(!icon) 
                {
                    icon = b.gameObject.AddComponent<MinimapIcon>();
                    // HideAll runs only when the icon is created, so repeated calls just add
                    // viewers through Show.
                    icon.HideAll();
                    icon.SetIcon(researchMinimapIcon, MinimapCategory.ActiveJob);
                    icon.SetClampToMinimap(true);
                }

                if(icon) 
                {
                    icon.Show(playerController);
                }
            }
        }

        foreach (uint id in jobInformation.balloonNetworkIds)
        {
            HawkNetworkBehaviour b = n.FindNetworkBehaviour(id);
            if (b)
            {
                MinimapIcon icon = b.GetComponent<MinimapIcon>();
                if (!icon)
                {
                    icon = b.gameObject.AddComponent<MinimapIcon>();
                    icon.HideAll();
                    icon.SetIcon(balloonMinimapIcon, MinimapCategory.ActiveJob);
                    icon.SetClampToMinimap(true);
                }

                if (icon)
                {
                    icon.Show(playerController);
                }
            }
        }

        if (objective)
        {
            // The localized pattern receives the collected count and the total as its arguments.
            string localised = jobObjectiveText.GetLocalizedString(jobInformation.successfulResearchCount, jobInformation.researchOutOfCount);
            objective.SetJobObjective(localised, playerController, true);
        }
    }

    IEnumerator ServerAirThermalSimulate()
    {
        // Both start so that the first check passes on the first frame (0 >= 0), switching a
        // thermal on immediately.
        float time = Time.time;
        float seconds = 0.0f;

        WeatherResearchAirThermal currentAirThermal = null;

        while (true) 
        {
            // wait until next frame otherwise this while will infinite loop without making progress!
            yield return null;

            if (Time.time - time >= seconds)
            {
                time = Time.time;
                // The next switch comes 20 to 40 seconds later. The random index can pick the same
                // thermal, which is then switched off and back on.
                seconds = Random.Range(20.0f, 40.0f);
                int r = Random.Range(0, airThermals.Length);

                // switch off the current air thermal
                if(currentAirThermal) 
                {
                    currentAirThermal.ServerSetOn(false);
                }

                currentAirThermal = airThermals[r];
                if(currentAirThermal)
                {
                    currentAirThermal.ServerSetOn(true);
                }
            }
        }
    }

    protected override void DestoryJob()
    {
        // Repeated calls start the teardown only once.
        if(destroyJobCoroutine == null) 
        {
            destroyJobCoroutine = StartCoroutine(DestroyJobCoroutine());
        }        
    }

    IEnumerator DestroyJobCoroutine() 
    {
        // Balloons go immediately; only the base teardown is delayed.
        DestroyAllBalloons();

        if(serverSimulateAirThermalCoroutine != null) 
        {
            StopCoroutine(serverSimulateAirThermalCoroutine);
            serverSimulateAirThermalCoroutine = null;
        }

        float waitSeconds = 0.0f;

        // shut off the thermals when this mission network object gets destoryed
        // so the thermals don't stay on.
        if(airThermals != null)
        {
            foreach(WeatherResearchAirThermal a in airThermals) 
            {
                if(a)
                {
                    a.ServerSetOn(false);

                    // Waits for the longest thermal duration plus one second, so the switch-off
                    // finishes before base.DestoryJob; e.g. durations of 2 and 3.5 give a 4.5 s
                    // wait.
                    float thermalDuration = a.GetDuration();
                    if(thermalDuration > waitSeconds)
                    {
                        waitSeconds = thermalDuration;
                    }
                }
            }
        }

        yield return new WaitForSeconds(waitSeconds + 1.0f);

        base.DestoryJob();
    }

    protected override void OnDestroy() 
    {
        base.OnDestroy();

        // Unsubscribes so that research items and drones outliving the mission no longer call back
        // into it.
        foreach(WeatherResearchDynamic r in allSpawnedResearch) 
        {
            if(r) 
            {
                r.onServerCollected -= OnServerCollectedResearch;
            }            
        }

        foreach(var pair in playerVehicles)
        {
            if(pair.Value)
            {
                pair.Value.onDestroy.RemoveCallback(OnPlayerVehicleDestroyed);
            }
        }

        playerVehicles.Clear();

        // If DestroyJobCoroutine already ran, the list is empty and this does nothing.
        DestroyAllBalloons();
    }

    void DestroyAllBalloons() 
    {
        foreach(WeatherResearchBalloon b in allSpawnedBalloons) 
        {
            if(b) 
            {
                VanishComponent.VanishAndDestroy(b.gameObject);
            }            
        }

        allSpawnedBalloons.Clear();
    }

    #region Research

    void OnServerResearchSpawned(WeatherResearchBalloon balloon, WeatherResearchDynamic dynamicResearch) 
    {
        // Runs on the server for each research item a balloon spawns, because the balloons' own
        // chunk spawning was turned off.
        allSpawnedResearch.Add(dynamicResearch);

        uint networkId = dynamicResearch.networkObject.GetNetworkID();
        jobInformation.researchNetworkIds.Add(networkId);

        dynamicResearch.onServerCollected += OnServerCollectedResearch;
        // Destruction before collection counts as a failure; OnServerCollectedResearch removes
        // this callback first, so a collected item is not counted twice.
        dynamicResearch.networkObject.GetNetworkBehaviour().onDestroy.AddCallback(OnDynamicResearchDestroyed);

        ServerSendJobInformation();
        // Checked here too, since the counts may already add up when a new item appears.
        ServerCheckComplete();
    }

    void OnDynamicResearchDestroyed(HawkNetworkBehaviour networkBehaviour)
    {
        // Counted as a failure even when the id was already gone; a resend happens only if the id
        // was still listed.
        jobInformation.failedResearchCount++;
        allSpawnedResearch.Remove(networkBehaviour.GetComponent<WeatherResearchDynamic>());

        if (jobInformation.researchNetworkIds.Remove(networkBehaviour.networkObject.GetNetworkID()))
        {
            ServerSendJobInformation();
        }

        ServerCheckComplete();
    }

    void OnServerCollectedResearch(PlayerWeatherDrone weatherDrone, WeatherResearchDynamic dynamicResearch)
    {
        jobInformation.successfulResearchCount++;

        allSpawnedResearch.Remove(dynamicResearch);

        if (dynamicResearch) 
        {
            dynamicResearch.networkObject.GetNetworkBehaviour().onDestroy.RemoveCallback(OnDynamicResearchDestroyed);
            jobInformation.researchNetworkIds.Remove(dynamicResearch.networkObject.GetNetworkID());
        }        

        // Each job player's owning connection gets the RPC that plays the collect sound.
        IterateControllersOnJob((x) => 
        {
            if (x)
                networkObject.SendRPC(RPC_CLIENT_DEVICE_COLLECTED, x.networkObject.GetOwner());
        });

        ServerSendJobInformation();
        ServerCheckComplete();
    }

    void ServerCheckComplete()
    {
        // The job resolves only when every counted item is either collected or destroyed; e.g.
        // with a total of 10, 9 collected plus 1 destroyed fails the job.
        if (jobInformation.failedResearchCount + jobInformation.successfulResearchCount == jobInformation.researchOutOfCount)
        {
            if (jobInformation.failedResearchCount > 0)
            {
                ServerJobFailed("Didn't collect all research");
            }
            else
            {
                ServerJobCompleted();
            }
        }
    }

    #endregion

    void ClientDeviceCollected(HawkNetReader reader, HawkRPCInfo info)
    {
        // Plays locally only; the reader carries no data for this RPC.
        if(!string.IsNullOrEmpty(collectDevice2D)) 
        {
            RuntimeManager.PlayOneShot(collectDevice2D);
        }        
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        // Returns the same instance that the handlers mutate, so each send reflects the current
        // counts.
        return jobInformation;
    }
}
