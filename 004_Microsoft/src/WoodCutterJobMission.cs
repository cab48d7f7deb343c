/*
 * Runs a woodcutting job. On the server, StartJob spawns trees at random child points of
 * treeSpawnPointsParent plus an axe by each player. Chopped trees go to mill saws, and each
 * tracked plank entering planksTriggerCollider is destroyed and counted. Mill saws and the plank
 * display are found by GUID through GUIDComponentManager, at OnEnable and via callbacks for later
 * ones. Three RPCs tell each player's owner about chopped trees, new planks and the delivered
 * count, driving minimap icons, pointing arrows and objective text. At the end the server pays
 * planksDelivered times moneyPerPlank and destroys the trees, planks and axes it spawned.
 */
using UnityEngine;
using HawkNetworking;
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Localization;

public class WoodCutterJobMission : JobMission
{
    /// <summary>
    /// Message ids handed out by RegisterRPCs; each SendRPC passes one so the matching client
    /// handler runs, and each handler must read values in the order they were written.
    /// </summary>
    private byte RPC_CLIENT_ON_PLANKS_SPAWNED;
    private byte RPC_CLIENT_ON_PLANKS_DELIVERED;
    private byte RPC_CLIENT_ON_TREE_CHOPPED;

    [SerializeField] private Transform treeSpawnPointsParent;
    [SerializeField] private GameObject lumberTreePrefab;
    /// <summary>
    /// Parsed into lumberMillGUID in Awake; the string is not used after that.
    /// </summary>
    [SerializeField] private string lumberMillGUIDStr;
    [SerializeField] private string plankPlacementGUIDStr;

    /// <summary>
    /// Its onTriggerEnter is wired to OnPlanksTriggerEnter in Awake, so planks that enter it count
    /// as delivered.
    /// </summary>
    [SerializeField] private ColliderTriggerEvent planksTriggerCollider;

    [SerializeField] private Sprite treeMinimapIcon;
    [SerializeField] private Sprite millSawMinimapIcon;

    [Header("Other")]
    [SerializeField] private GameObject[] dynamicAxePrefabs;
    /// <summary>
    /// Caps how many trees SpawnTrees places and also sets a completion threshold of maxTrees * 2
    /// delivered planks, which is 24 with the default 12.
    /// </summary>
    [SerializeField] private int maxTrees = 12;
    /// <summary>
    /// Reward per delivered plank; the objective text and the final payout both multiply
    /// planksDelivered by it.
    /// </summary>
    [SerializeField] private int moneyPerPlank = 5;


    [SerializeField] private LocalizedString objectiveString;


    List<Transform> potentailSpawnPoints;
    /// <summary>
    /// Rebuilt on each SpawnTrees call and holds the standing trees so DestroyAllTrees can remove
    /// them.
    /// </summary>
    List<HawkNetworkBehaviour> spawnedTreeInstances;

    Guid lumberMillGUID;
    Guid plankPlacementGUID;
    /// <summary>
    /// Filled by OnLumberMillAssigned and emptied by OnLumberMillUnassigned; this object stays
    /// subscribed to each saw's events while the saw is listed.
    /// </summary>
    List<LumberMillSaw> millSaws = new List<LumberMillSaw>();
    /// <summary>
    /// Server-side record of planks made by the saws; a plank counts as delivered only if it is
    /// removed from this list.
    /// </summary>
    List<HawkNetworkBehaviour> planksSpawned = new List<HawkNetworkBehaviour>();
    /// <summary>
    /// Chopped tree objects reported by OnTreeChopped, dropped again when a mill saw reports a tree
    /// placed on it, so cleanup destroys only the ones still lying around.
    /// </summary>
    List<HawkNetworkBehaviour> spawnedDynamicTrees = new List<HawkNetworkBehaviour>();
    LumberPlanksPlacement planksPlacement;
    /// <summary>
    /// On the server this is the true count; clients overwrite it from the delivered RPC so their
    /// objective text matches.
    /// </summary>
    int planksDelivered;
    /// <summary>
    /// Holds the network ids of the spawned trees and is returned by GetJobInformationMessage;
    /// OnClientJobInformation reads it to add tree icons.
    /// </summary>
    WoodCutterJobInformation jobInformation = new WoodCutterJobInformation();
    List<HawkNetworkBehaviour> spawnedAxes = new List<HawkNetworkBehaviour>();

    protected override void Awake()
    {
        base.Awake();

        // TryParse does not throw on a bad string, and the discard ignores whether it succeeded.
        _ = Guid.TryParse(lumberMillGUIDStr, out lumberMillGUID);
        _ = Guid.TryParse(plankPlacementGUIDStr, out plankPlacementGUID);

        if (planksTriggerCollider)
        {
            planksTriggerCollider.onTriggerEnter.AddListener(OnPlanksTriggerEnter);
        }

        JobMissionTimer jobMissionTimer = GetComponent<JobMissionTimer>();

        if (jobMissionTimer)
        {
            // The timer asks this method whether running out of time counts as success, which is
            // so when at least one plank was delivered.
            jobMissionTimer.onTimerFinishedShouldJobSuccess = ShouldJobCompleteWhenTimerRunsOut;
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        if(UnitySingleton<GUIDComponentManager>.Instance)
        {
            // Components registered before this object was enabled get no assigned callback, so
            // existing ones are processed here first, then callbacks are added for later ones.
            List<GUIDComponent> guidComponents = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(lumberMillGUID);
            
            if (guidComponents != null)
            {
                for (int i = 0; i < guidComponents.Count; i++)
                {
                    OnLumberMillAssigned(guidComponents[i]);
                }
            }

            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(lumberMillGUID, OnLumberMillAssigned);
            UnitySingleton<GUIDComponentManager>.Instance.AddUnassignedCallback(lumberMillGUID, OnLumberMillUnassigned);

            // Only the first component with the plank placement GUID is taken here; a later
            // assigned one replaces planksPlacement.
            GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(plankPlacementGUID);
            if (guidComponent)
            {
                OnPlankPlacementAssigned(guidComponent);
            }

            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(plankPlacementGUID, OnPlankPlacementAssigned);
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        // Checked before removal so the callbacks added in OnEnable are taken off only while the
        // manager exists.
        if (UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(lumberMillGUID, OnLumberMillAssigned);
            UnitySingleton<GUIDComponentManager>.Instance.RemoveUnassignedCallback(lumberMillGUID, OnLumberMillUnassigned);

            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(plankPlacementGUID, OnPlankPlacementAssigned);
        }
    }

    /// <summary>
    /// The spawn point list is made only on the server, so SpawnTrees does nothing on clients because
    /// the list stays null.
    /// </summary>
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (treeSpawnPointsParent != null && networkObject.IsServer())
        {
            potentailSpawnPoints = new List<Transform>(treeSpawnPointsParent.childCount);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ON_PLANKS_SPAWNED = networkObject.RegisterRPC(ClientOnPlanksSpawned);
        RPC_CLIENT_ON_PLANKS_DELIVERED = networkObject.RegisterRPC(ClientOnPlanksDelivered);
        RPC_CLIENT_ON_TREE_CHOPPED = networkObject.RegisterRPC(ClientOnTreeChopped);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Saws may still be listed when this object is destroyed, so each is unsubscribed and
        // switched off here as OnLumberMillUnassigned would do.
        for (int i = 0; i < millSaws.Count; i++)
        {
            LumberMillSaw lumberMillSaw = millSaws[i];
            if (lumberMillSaw)
            {
                lumberMillSaw.onPlankSpawned -= OnPlanksSpawned;
                lumberMillSaw.onTreePlaced -= OnTreePlaceOnMillSaw;

                lumberMillSaw.SetOn(false);
            }
        }
    }

    void Cleanup()
    {
        // Destroy all the trees
        DestroyAllTrees();
        // Destroy all the planks
        DestroyAllPlanks();
        // Destroy all the axes
        DestroySpawnedAxes();
    }

    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        base.StartJob(jobDispensor, controllers);

        // Resets the count so a new run starts at zero planks for objective text, completion and
        // payout.
        planksDelivered = 0;

        SpawnTrees();

        if (dynamicAxePrefabs != null && dynamicAxePrefabs.Length > 0)
        {
            for (int i = 0; i < controllers.Count; i++)
            {
                // Spawn a random axe
                int randomAxeIndex = UnityEngine.Random.Range(0, dynamicAxePrefabs.Length);

                PlayerController playerController = controllers[i];
                if (playerController)
                {
                    Transform playerTransform = playerController.GetPlayerTransform();
                    if (playerTransform)
                    {
                        GameObject axePrefab = dynamicAxePrefabs[randomAxeIndex];
                        if (axePrefab)
                        {
                            // The spawn completes through this callback; if this mission object is
                            // gone by then, the new axe is destroyed instead of tracked, so no axe
                            // is left behind.
                            Action<HawkNetworkBehaviour> onNetworkPrefabSpawned = networkBehaviour =>
                            {
                                if (networkBehaviour)
                                {
                                    if (gameObject)
                                    {
                                        spawnedAxes.Add(networkBehaviour);
                                    }
                                    else
                                    {
                                        networkBehaviour.networkObject.Destroy();
                                    }
                                }
                            };

                            NetworkPrefab.SpawnNetworkPrefab(axePrefab, onNetworkPrefabSpawned, playerTransform.position + Vector3.up, Quaternion.identity, null, true, false, false, true);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Picks up to maxTrees distinct spawn points at random from all of them; each chosen point is
    /// removed so no two trees share one.
    /// </summary>
    void SpawnTrees()
    {
        if (potentailSpawnPoints == null || !lumberTreePrefab)
        {
            return;
        }

        // The list is refilled from the parent's children on each run because the loop below
        // removes chosen points from it.
        potentailSpawnPoints.Clear();
        foreach (Transform child in treeSpawnPointsParent)
        {
            potentailSpawnPoints.Add(child);
        }

        int spawnCount = 0;
        spawnedTreeInstances = new List<HawkNetworkBehaviour>(maxTrees);
        jobInformation.treeNetworkids.Clear();

        // Example: with 20 children and maxTrees 12, points are drawn and removed until
        // spawnCount, which rises inside the spawn callback, reaches 12, or until all 20 points
        // are used.
        while (spawnCount < maxTrees && potentailSpawnPoints.Count > 0)
        {
            int randomIndex = UnityEngine.Random.Range(0, potentailSpawnPoints.Count);

            Transform spawnPoint = potentailSpawnPoints[randomIndex];
            if (spawnPoint)
            {
                potentailSpawnPoints.RemoveAt(randomIndex);

                Action<HawkNetworkBehaviour> onNetworkBehaviourSpawned = treeBehaviour =>
                {
                    if (treeBehaviour)
                    {
                        if (gameObject)
                        {
                            LumberTree lumberTree = treeBehaviour as LumberTree;
                            if (lumberTree)
                            {
                                lumberTree.onTreeChopped += OnTreeChopped;
                            }

                            // The tree's network id goes into jobInformation so clients can find
                            // each tree and give it a minimap icon.
                            jobInformation.treeNetworkids.Add(treeBehaviour.networkObject.GetNetworkID());
                            spawnedTreeInstances.Add(treeBehaviour);
                            spawnCount++;
                        }
                        else
                        {
                            treeBehaviour.networkObject.Destroy();
                        }
                    }
                };

                NetworkPrefab.SpawnNetworkPrefab(lumberTreePrefab, onNetworkBehaviourSpawned, spawnPoint.position, spawnPoint.rotation, null, false, true, false, true);
            }
        }
    }



    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        for (int i = 0; i < jobInformation.treeNetworkids.Count; i++)
        {
            // Tree objects may not yet exist on this client, so each id is waited on before its
            // icon is made.
            StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<LumberTree>(jobInformation.treeNetworkids[i], (x) =>
            {
                if (playerController)
                {
                    // Get or create minimap icon
                    MinimapIcon minimapIcon = x.GetComponent<MinimapIcon>();
                    if (!minimapIcon)
                    {
                        // A new icon starts hidden for everyone and is then shown only to this
                        // player; an existing icon is simply shown to this player as well.
                        minimapIcon = x.gameObject.AddComponent<MinimapIcon>();
                        minimapIcon.HideAll();
                        minimapIcon.SetIcon(treeMinimapIcon, MinimapCategory.ActiveJob);
                        minimapIcon.SetClampToMinimap(true);
                    }

                    if (minimapIcon)
                    {
                        minimapIcon.Show(playerController);
                    }
                }
            }));
        }
    }

    void OnTreeChopped(LumberTree lumberTree, HawkNetworkBehaviour treeBehaviour)
    {
        if (treeBehaviour)
        {
            WorldDynamicObject dynamicObject = treeBehaviour.GetComponent<WorldDynamicObject>();
            if (dynamicObject)
            {
                dynamicObject.SetAllowedSceneChanged(false);
                dynamicObject.SetMoveSceneOnChunkChanged(false);
            }
        }

        // Tracked on every peer this runs on, but only the server destroys these in
        // DestroyAllTrees.
        spawnedDynamicTrees.Add(treeBehaviour);

        if (networkObject != null && networkObject.IsServer())
        {
            List<PlayerController> localPlayersInvolved = GetControllersOnJob();
            for (int i = 0; i < localPlayersInvolved.Count; i++)
            {
                PlayerController playerController = localPlayersInvolved[i];
                if (playerController)
                {
                    // Written order is player id, standing tree id, chopped object id;
                    // ClientOnTreeChopped reads the three in that order.
                    networkObject.SendRPC(RPC_CLIENT_ON_TREE_CHOPPED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), lumberTree.networkObject.GetNetworkID(), treeBehaviour.networkObject.GetNetworkID());
                }
            }
        }
    }

    void OnTreePlaceOnMillSaw(HawkNetworkBehaviour treeBehaviour)
    {
        spawnedDynamicTrees.Remove(treeBehaviour);
    }

    void DestroySpawnedAxes()
    {
        // Only the server destroys network objects; on clients the list is left as it is.
        if (networkObject != null && networkObject.IsServer())
        {
            for (int i = 0; i < spawnedAxes.Count; i++)
            {
                if (spawnedAxes[i])
                {
                    spawnedAxes[i].networkObject.Destroy();
                }
            }

            spawnedAxes.Clear();
        }
    }

    void DestroyAllTrees()
    {
        if (networkObject != null && networkObject.IsServer())
        {
            for (int i = 0; i < spawnedTreeInstances.Count; i++)
            {
                if (spawnedTreeInstances[i])
                {
                    spawnedTreeInstances[i].networkObject.Destroy();
                }
            }
            spawnedTreeInstances.Clear();

            for (int i = 0; i < spawnedDynamicTrees.Count; i++)
            {
                if (spawnedDynamicTrees[i])
                {
                    spawnedDynamicTrees[i].networkObject.Destroy();
                }
            }
            spawnedDynamicTrees.Clear();
        }
    }

    void DestroyAllPlanks()
    {
        if (networkObject != null && networkObject.IsServer())
        {
            for (int i = 0; i < planksSpawned.Count; i++)
            {
                if (planksSpawned[i])
                {
                    planksSpawned[i].networkObject.Destroy();
                }
            }

            planksSpawned.Clear();
        }
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);

        // Example: 7 planks at 5 each gives a money bag worth 35; nothing is given for zero
        // planks.
        if (planksDelivered > 0)
        {
            UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, planksDelivered * moneyPerPlank);
        }
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);

        for (int i = 0; i < millSaws.Count; i++)
        {
            LumberMillSaw lumberMillSaw = millSaws[i];
            if (lumberMillSaw)
            {
                MinimapIcon minimapIcon = lumberMillSaw.GetComponent<MinimapIcon>();
                if (minimapIcon)
                {
                    minimapIcon.Hide(playerController);

                    // The icon is shared by all players, so it is removed only once no player
                    // still sees it.
                    if (minimapIcon.GetPlayerVisibility() == PlayerVisibility.None)
                    {
                        Destroy(minimapIcon);
                    }
                }
            }
        }
    }

    protected override void OnClientJobStarted(PlayerController playerController, ulong jobStartedTimeStep)
    {
        base.OnClientJobStarted(playerController, jobStartedTimeStep);

        UpdateObjective(playerController);
        LumberMillMinimapIconUpdate(playerController);
    }

    protected override void OnServerJobFinished()
    {
        base.OnServerJobFinished();

        // On the server every job end destroys trees, planks and axes; the destroy helpers do
        // nothing on clients.
        Cleanup();
    }

    void OnPlanksSpawned_Internal(PlayerController playerController, HawkNetworkBehaviour networkBehaviour)
    {
        // Arrows are attached only when a local player is on this job.
        if (GetLocalControllersOnJob().Count > 0)
        {
            PointingArrow pointingArrow = networkBehaviour.GetComponentInChildren<PointingArrow>();
            if (!pointingArrow)
            {
                pointingArrow = PointingArrow.AttachCreateInstance(networkBehaviour.gameObject.transform, 1.5f, true);
            }

            if (pointingArrow)
            {
                pointingArrow.Show(playerController);
            }
        }
    }

    void OnPlanksSpawned(HawkNetworkBehaviour networkBehaviour)
    {
        // The plank list and delivery count live on the server, so clients ignore saw plank
        // events.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        WorldDynamicObject dynamicObject = networkBehaviour.GetComponent<WorldDynamicObject>();
        if (dynamicObject)
        {
            dynamicObject.SetAllowedSceneChanged(false);
            dynamicObject.SetMoveSceneOnChunkChanged(false);
        }

        planksSpawned.Add(networkBehaviour);

        List<PlayerController> localPlayersInvolved = GetControllersOnJob();
        for (int i = 0; i < localPlayersInvolved.Count; i++)
        {
            if (localPlayersInvolved[i])
            {
                networkObject.SendRPC(RPC_CLIENT_ON_PLANKS_SPAWNED, localPlayersInvolved[i].networkObject.GetOwner(), localPlayersInvolved[i].networkObject.GetNetworkID(), networkBehaviour.networkObject.GetNetworkID());
            }
        }
    }

    void OnServerPlankDelivered()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        planksDelivered++;

        if (planksPlacement)
        {
            planksPlacement.SetVisiblePlanks(planksDelivered);

            // Completes when the count passes the display's MaxPlanks or reaches twice maxTrees;
            // with MaxPlanks 10 and maxTrees 12 that happens at plank 11.
            if (planksPlacement.MaxPlanks() < planksDelivered || planksDelivered >= maxTrees * 2)
            {
                ServerJobCompleted();
            }
        }

        List<PlayerController> localPlayersInvolved = GetControllersOnJob();
        for (int i = 0; i < localPlayersInvolved.Count; i++)
        {
            PlayerController playerController = localPlayersInvolved[i];
            if (playerController)
            {
                // The count is sent as one byte, which ClientOnPlanksDelivered reads back with
                // ReadByte.
                networkObject.SendRPC(RPC_CLIENT_ON_PLANKS_DELIVERED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), (byte)planksDelivered);
            }
        }
    }

    void UpdateObjective(PlayerController playerController)
    {
        if (objective)
        {
            // The localized text receives two arguments, the plank count and the money earned so
            // far, for example 3 and 15 at the default rate.
            objective.SetJobObjective(objectiveString.GetLocalizedString(planksDelivered, planksDelivered * moneyPerPlank), playerController, true);
        }
    }

    void OnPlanksTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        HawkNetworkBehaviour networkBehaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            // Remove returns true only for a tracked plank, so other objects and a plank already
            // counted are ignored; since only the server fills the list, only the server counts
            // deliveries.
            if (planksSpawned.Remove(networkBehaviour))
            {
                networkBehaviour.networkObject.Destroy();

                OnServerPlankDelivered();
            }
        }
    }

    void OnPlankPlacementAssigned(GUIDComponent component)
    {
        planksPlacement = component.GetComponent<LumberPlanksPlacement>();

        if (planksPlacement)
        {
            // A display assigned mid-job is set to the current count at once.
            planksPlacement.SetVisiblePlanks(planksDelivered);
        }
    }

    void OnLumberMillAssigned(GUIDComponent component)
    {
        LumberMillSaw lumberMillSaw = component.GetComponent<LumberMillSaw>();
        if (lumberMillSaw)
        {
            // Assignment turns the saw on and subscribes to its events; OnLumberMillUnassigned
            // undoes both.
            lumberMillSaw.SetOn(true);

            lumberMillSaw.onPlankSpawned += OnPlanksSpawned;
            lumberMillSaw.onTreePlaced += OnTreePlaceOnMillSaw;

            LumberMillMinimapIconUpdate();

            millSaws.Add(lumberMillSaw);
        }
    }

    void OnLumberMillUnassigned(GUIDComponent component)
    {
        LumberMillSaw lumberMillSaw = component.GetComponent<LumberMillSaw>();
        if (lumberMillSaw)
        {
            lumberMillSaw.SetOn(false);

            lumberMillSaw.onPlankSpawned -= OnPlanksSpawned;
            lumberMillSaw.onTreePlaced -= OnTreePlaceOnMillSaw;

            millSaws.Remove(lumberMillSaw);
        }
    }

    void LumberMillMinimapIconUpdate()
    {
        // Shows every listed saw's icon to each local player currently on the job.
        List<PlayerController> localPlayersInvolved = GetLocalControllersOnJob();
        for (int i = 0; i < localPlayersInvolved.Count; i++)
        {
            if (localPlayersInvolved[i])
            {
                LumberMillMinimapIconUpdate(localPlayersInvolved[i]);
            }
        }
    }

    void LumberMillMinimapIconUpdate(PlayerController playerController)
    {
        for (int i = 0; i < millSaws.Count; i++)
        {
            LumberMillSaw lumberMillSaw = millSaws[i];
            if (lumberMillSaw && playerController)
            {
                // Get or create minimap icon
                MinimapIcon minimapIcon = lumberMillSaw.GetComponent<MinimapIcon>();
                if (!minimapIcon)
                {
                    minimapIcon = lumberMillSaw.gameObject.AddComponent<MinimapIcon>();
                    minimapIcon.HideAll();
                    minimapIcon.SetIcon(millSawMinimapIcon, MinimapCategory.ActiveJob);
                    minimapIcon.SetClampToMinimap(true);
                }

                if (minimapIcon)
                {
                    minimapIcon.Show(playerController);
                }
            }
        }
    }

    void ClientOnTreeChopped(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

        // The standing tree's minimap icon is removed because it has been chopped.
        uint lumberTreeNetworkID = reader.ReadUInt32();
        LumberTree lumberTree = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(lumberTreeNetworkID) as LumberTree;
        if (lumberTree)
        {
            MinimapIcon minimapIcon = lumberTree.GetComponent<MinimapIcon>();
            if (minimapIcon)
            {
                Destroy(minimapIcon);
            }
        }

        // The third id, the chopped tree object, is read only here; it is waited on because it may
        // not exist on this client yet, then marked with an arrow for the player.
        if (playerController && gameObject.activeInHierarchy)
        {
            StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(reader.ReadUInt32(), (x) =>
            {
                if (x)
                {
                    PointingArrow pointingArrow = x.GetComponentInChildren<PointingArrow>();
                    if (!pointingArrow)
                    {
                        pointingArrow = PointingArrow.AttachCreateInstance(x.transform, 1f, true);
                    }

                    if (pointingArrow)
                    {
                        pointingArrow.Show(playerController);
                    }
                }
            }));
        }
    }

    void ClientOnPlanksDelivered(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

        // The server already holds the count it sent, so only clients take the byte.
        if(!networkObject.IsServer())
        {
            planksDelivered = reader.ReadByte();
        }

        if (playerController)
        {
            UpdateObjective(playerController);
        }
    }

    void ClientOnPlanksSpawned(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (playerController)
        {
            uint networkID = reader.ReadUInt32();
            // Waits for the plank object to exist on this client before attaching the arrow.
            StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkID, (x) =>
            {
                if (playerController)
                {
                    OnPlanksSpawned_Internal(playerController, x);
                }
            }));
        }
    }

    bool ShouldJobCompleteWhenTimerRunsOut(PlayerController playerController)
    {
        return planksDelivered > 0;
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        // Draw tree spawn points
        if (treeSpawnPointsParent != null)
        {
            Gizmos.color = Color.magenta;

            foreach (Transform sapwnPoint in treeSpawnPointsParent)
            {
                // Lifting by half a unit makes the unit cube sit on the spawn point rather than be
                // centred on it.
                Gizmos.DrawCube(sapwnPoint.position + Vector3.up * 0.5f, Vector3.one);
            }
        }
    }
}
