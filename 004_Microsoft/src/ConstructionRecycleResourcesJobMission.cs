/*
 * On the server, ServerJobStarted spawns the raw resources and hooks their deposits, while
 * NetworkStart hooks every recycle machine's output and the delivery trigger. Deposits raise
 * runsInMachines. Machine output lowers it and queues the outputs for delivery, and each delivery
 * destroys an output and counts it. ServerUpdate drops raw resources the machines destroyed, and
 * ServerCheckCompleted runs after each such drop and each delivery. Every change is resent as
 * jobInformation, from which clients build the objective text.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// Recycling job: raw resources are spawned for the players, who feed them to the recycle
/// machines; every resource a machine puts out and that is brought into the delivery trigger pays
/// moneyPerResource. The job completes once every raw resource is used and every output delivered:
/// a raw resource deposited in a machine is gone before its outputs come out, so each deposit
/// counts as a run whose outputs are still to come until the machine puts them out.
/// </summary>
public class ConstructionRecycleResourcesJobMission : JobMission
{
    [SerializeField]
    private GameObject[] rawResourcePrefabs = new GameObject[0];

    [SerializeField]
    private Transform[] rawResourceSpawnPoints = new Transform[0];

    [SerializeField]
    private ColliderTriggerEvent deliveryTrigger;

    [SerializeField]
    private int moneyPerResource = 5;

    [SerializeField]
    private LocalizedString objectiveString;

    /// <summary>
    /// Shared with clients: rawResources holds the spawned raw resources not yet used, and
    /// resources holds the machine outputs not yet delivered.
    /// </summary>
    private readonly ConstructionRecycleResourcesJobInformation jobInformation = new ConstructionRecycleResourcesJobInformation();
    private ConstructionRecycleMachine[] machines = new ConstructionRecycleMachine[0];
    private int delivered;
    /// <summary>
    /// Only changed on the server; each deposit adds one and OnResourceSpawned takes one back off.
    /// </summary>
    private int runsInMachines;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Only machines present when the network object starts are hooked, and OnDestroy unhooks
        // this same array.
        machines = FindObjectsOfType<ConstructionRecycleMachine>();
        for (int i = 0; i < machines.Length; i++)
        {
            machines[i].onResourceSpawned += OnResourceSpawned;
        }
        if (deliveryTrigger)
        {
            deliveryTrigger.onTriggerEnter.AddListener(OnDeliveryTriggerEnter);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        for (int i = 0; i < machines.Length; i++)
        {
            if (machines[i])
            {
                machines[i].onResourceSpawned -= OnResourceSpawned;
            }
        }
        // Only the server destroys the networked leftovers, so a job torn down early leaves no raw
        // resources or outputs of its own behind.
        if (networkObject != null && networkObject.IsServer())
        {
            DestroyAll(jobInformation.rawResources);
            DestroyAll(jobInformation.resources);
        }
    }

    public override void ServerJobStarted()
    {
        base.ServerJobStarted();

        // The prefab check keeps the modulo below from dividing by zero; with no prefabs nothing
        // spawns.
        for (int i = 0; i < rawResourceSpawnPoints.Length && rawResourcePrefabs.Length > 0; i++)
        {
            Transform spawnPoint = rawResourceSpawnPoints[i];
            if (!spawnPoint)
            {
                continue;
            }
            // Prefabs are used in turn: with five spawn points and two prefabs, the points get
            // prefabs 0, 1, 0, 1, 0.
            GameObject prefab = rawResourcePrefabs[i % rawResourcePrefabs.Length];
            // Spawning completes in a callback, so rawResources fills as spawns arrive and each
            // arrival resends the job information.
            NetworkPrefab.SpawnNetworkPrefab(prefab, rawResource =>
            {
                if (rawResource)
                {
                    ConstructionRecycleDynamicObject recycleObject = rawResource.GetComponent<ConstructionRecycleDynamicObject>();
                    if (recycleObject)
                    {
                        recycleObject.onDeposited += OnRawResourceDeposited;
                    }
                    jobInformation.rawResources.Add(rawResource);
                    ServerSendJobInformation();
                }
            }, spawnPoint.position, spawnPoint.rotation);
        }
    }

    protected override void ServerUpdate()
    {
        base.ServerUpdate();

        // Raw resources are destroyed by the machines that use them.
        if (jobInformation.rawResources.RemoveAll(x => !x) > 0)
        {
            // The count returned by RemoveAll limits resending and the completion check to frames
            // in which a raw resource actually disappeared.
            ServerSendJobInformation();
            ServerCheckCompleted();
        }
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);

        // Pay is delivered × moneyPerResource: for example, 7 deliveries at 5 give a money bag of
        // 35. Nothing is paid with no deliveries or no player.
        if (playerController && delivered > 0)
        {
            UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, delivered * moneyPerResource);
        }
    }

    private void OnRawResourceDeposited(ConstructionRecycleDynamicObject rawResource, ConstructionRecycleMachine machine)
    {
        if (networkObject != null && networkObject.IsServer())
        {
            runsInMachines++;
        }
    }

    private void OnResourceSpawned(ConstructionRecycleMachine machine, DynamicObject[] resources)
    {
        if (networkObject == null || !networkObject.IsServer() || !IsJobStarted() || resources == null)
        {
            return;
        }

        // Each output batch closes one run, and the check keeps the count from going below zero.
        if (runsInMachines > 0)
        {
            runsInMachines--;
        }
        for (int i = 0; i < resources.Length; i++)
        {
            if (resources[i])
            {
                jobInformation.resources.Add(resources[i]);
            }
        }
        ServerSendJobInformation();
    }

    private void OnDeliveryTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if (networkObject == null || !networkObject.IsServer() || !collider)
        {
            return;
        }

        HawkNetworkBehaviour resource = collider.gameObject.GetComponentElseParent<HawkNetworkBehaviour>();
        // Remove succeeds only for a tracked output, so anything else entering the trigger pays
        // nothing and is not destroyed.
        if (resource && jobInformation.resources.Remove(resource))
        {
            delivered++;
            resource.networkObject.Destroy();
            ServerSendJobInformation();
            ServerCheckCompleted();
        }
    }

    private void ServerCheckCompleted()
    {
        // For example, with every raw resource used and no outputs left but one run still in a
        // machine, the job waits until that run's outputs come out and are delivered; delivered >
        // 0 keeps it from completing while nothing has been delivered.
        if (IsJobStarted() && delivered > 0 && runsInMachines == 0 && jobInformation.rawResources.Count == 0 && jobInformation.resources.Count == 0)
        {
            ServerJobCompleted();
        }
    }

    private static void DestroyAll(List<HawkNetworkBehaviour> behaviours)
    {
        for (int i = 0; i < behaviours.Count; i++)
        {
            if (behaviours[i] && behaviours[i].networkObject != null)
            {
                behaviours[i].networkObject.Destroy();
            }
        }
        behaviours.Clear();
    }

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        if (objective && objectiveString != null)
        {
            // The objective shows the raw resources left and the outputs awaiting delivery, taken
            // from the last job information received.
            objective.SetJobObjective(objectiveString.GetLocalizedString(jobInformation.rawResources.Count, jobInformation.resources.Count), playerController);
        }
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }
}
