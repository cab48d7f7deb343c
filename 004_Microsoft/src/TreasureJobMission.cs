/*
 * Runs a treasure-hunting job. When the job starts, it searches the configured area bounds for a
 * flat, open terrain point, spawns a networked TreasureSpot there plus one metal detector per
 * participating player, and completes the job on the server once the spot reports it was dug.
 * SetTreasureSettings then either refunds the cost, when no spot was found, or fills the spot with
 * one museum artifact or a greedy mix of money bags worth more than the cost.
 * TreasureJobInformation carries the spot to clients, which show or hide it per player, and the
 * spawned objects are destroyed together with the mission.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Groups the money bag prefabs that share one money value; the groups are built by
/// GetSortedTreasure.
/// </summary>
[System.Serializable]
public class TreasureMoneySort
{
    public int money;
    public List<MoneyBag> prefabs = new List<MoneyBag>();
}

/// <summary>
/// Wire format: a bool saying whether a spot exists, followed by the spot's network ID only when it
/// does.
/// </summary>
public class TreasureJobInformation : IHawkMessage
{
    public TreasureSpot treasureSpotInstance;

    public void Deserialize(HawkNetReader reader)
    {
        bool valid = reader.ReadBoolean();
        if (valid)
        {
            // The ID is resolved through the network manager, and if it does not name a
            // TreasureSpot the cast yields null.
            treasureSpotInstance = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32()) as TreasureSpot;
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(treasureSpotInstance != null);

        if (treasureSpotInstance != null)
        {
            writer.Write(treasureSpotInstance.networkObject.GetNetworkID());
        }
    }
}

/// <summary>
/// Also runs outside play mode, where Awake finds the check system used by the gizmo preview at the
/// end of the class.
/// </summary>
[ExecuteInEditMode]
[ExecuteAlways]
public class TreasureJobMission : JobMission
{
    [SerializeField]
    private TreasureSpot treasureSpotPrefab;

    [SerializeField]
    private BoxBounds[] treasureAreaBounds;


    [SerializeField]
    private GameObject metalDetectorPrefab;
    [SerializeField]
    private MuseumArtifact[] artifactPrefabs;

    [SerializeField]
    private MoneyBag[] treasurePrefabs;

    [SerializeField]
    private Transform[] metalDetectorSpawnTransforms;


    /// <summary>
    /// Set when no valid spot was found, so that SetTreasureSettings refunds the cost instead of
    /// filling the spot with treasure.
    /// </summary>
    private bool bRefundPlayer;

    /// <summary>
    /// This single instance is also returned by GetJobInformationMessage, so the spot set in the
    /// spawn callback is what gets serialized.
    /// </summary>
    private TreasureJobInformation jobInformation = new TreasureJobInformation();

    /// <summary>
    /// Metal detectors spawned for this job; OnDestroy destroys them.
    /// </summary>
    private List<HawkNetworkBehaviour> destroyOnExit = new List<HawkNetworkBehaviour>();

    private TerrainBuildingTexturePhysicsCheckSystem checkSystem;

    #region Editor
    protected override void Awake()
    {
        base.Awake();

        // Outside play mode the check system is looked up in the scene so that CheckPoint can use
        // it while gizmos are drawn; in play mode it comes from the singleton in NetworkStart.
        if (!Application.isPlaying)
        {
            checkSystem = FindObjectOfType<TerrainBuildingTexturePhysicsCheckSystem>();
        }
    }
    #endregion

    #region Job
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        this.checkSystem = UnitySingleton<TerrainBuildingTexturePhysicsCheckSystem>.Instance;

    }

    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        base.StartJob(jobDispensor, controllers);

        Vector3 validSpot;

        // Without a spot nothing is spawned, and the job fails with the refund flag set.
        if (GetValidSpot(out validSpot))
        {
            NetworkPrefab.SpawnNetworkPrefab(treasureSpotPrefab.gameObject, (HawkNetworkBehaviour x) =>
            {
                TreasureSpot treasureSpot = x as TreasureSpot;

                if (treasureSpot)
                {
                    jobInformation.treasureSpotInstance = treasureSpot;
                    // The spot is only known once the spawn callback runs, so jobInformation and
                    // the dig subscription are filled in here.
                    treasureSpot.onDug += OnDug;
                }
            }
            , validSpot, null, null, false, true, false);


            if (metalDetectorPrefab)
            {
                if (metalDetectorSpawnTransforms != null && metalDetectorSpawnTransforms.Length > 0)
                {
                    for (int i = 0; i < controllers.Count; i++)
                    {
                        if (!controllers[i])
                        {
                            continue;
                        }

                        // Spawn transforms are reused in turn: with 2 transforms and 3 players,
                        // the players get transforms 0, 1 and 0.
                        Transform spawnTransform = metalDetectorSpawnTransforms[i % metalDetectorSpawnTransforms.Length];

                        if (spawnTransform)
                        {
                            NetworkPrefab.SpawnNetworkPrefab(metalDetectorPrefab, (HawkNetworkBehaviour x) =>
                            {
                                // If the mission is gone by the time the spawn finishes, the new
                                // detector is destroyed at once instead of being tracked.
                                if (this.gameObject)
                                {
                                    destroyOnExit.Add(x);
                                }
                                else
                                {
                                    x.networkObject.Destroy();
                                }
                            }
                            , spawnTransform.position, spawnTransform.rotation, null, true, true, false);
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < controllers.Count; i++)
                    {
                        PlayerController controller = controllers[i];

                        if (!controller)
                        {
                            continue;
                        }

                        Transform playerTransform = controller.GetPlayerTransform();

                        if (playerTransform)
                        {
                            // With no spawn transforms configured, each detector appears one unit
                            // above its player.
                            NetworkPrefab.SpawnNetworkPrefab(metalDetectorPrefab, (HawkNetworkBehaviour x) =>
                            {
                                if (this.gameObject)
                                {
                                    destroyOnExit.Add(x);
                                }
                                else
                                {
                                    x.networkObject.Destroy();
                                }
                            }
                            , playerTransform.position + Vector3.up, null, null, true, true, false);
                        }
                    }
                }
            }

        }
        else
        {
            // Refund player
            bRefundPlayer = true;

            ServerJobFailed("Could not get a valid spot to spawn the treasure");
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // When the mission is destroyed, the spot and every tracked detector that still exists are
        // destroyed with it.
        if (jobInformation.treasureSpotInstance)
        {
            jobInformation.treasureSpotInstance.networkObject.Destroy();
        }

        for (int i = 0; i < destroyOnExit.Count; i++)
        {
            if (destroyOnExit[i])
            {
                destroyOnExit[i].networkObject.Destroy();
            }
        }
    }

    private void OnDug()
    {
        if (networkObject != null && networkObject.IsServer())
        {
            ServerJobCompleted();
        }
    }

    private bool GetValidSpot(out Vector3 validSpot)
    {
        int attempts = 0;

        validSpot = Vector3.zero;

        // Because of the post-increment, this makes 101 attempts (attempts 0 through 100) before
        // giving up.
        while (attempts++ <= 100)
        {
            // Each attempt picks one bounds box at random; an empty slot just uses up that
            // attempt.
            int spotIndex = UnityEngine.Random.Range(0, treasureAreaBounds.Length);

            BoxBounds spot = treasureAreaBounds[spotIndex];

            if (spot)
            {
                Vector3 point = spot.GetRandomPointInside();

                point.y = 100000;

                if (CheckPoint(point, out validSpot))
                {
                    Vector3 spot1;
                    Vector3 spot2;
                    Vector3 spot3;
                    Vector3 spot4;

                    // The point is accepted only if the four corners of a 6 by 6 square around it
                    // also pass, and validSpot keeps the ground point found for the centre.
                    if (CheckPoint(point + new Vector3(3, 0, 3), out spot1) &&
                        CheckPoint(point + new Vector3(-3, 0, 3), out spot2) &&
                        CheckPoint(point + new Vector3(3, 0, -3), out spot3) &&
                        CheckPoint(point + new Vector3(-3, 0, -3), out spot4))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    private bool CheckPoint(Vector3 point, out Vector3 validPoint)
    {
        // These layers can stop the downward ray, but only hits on Terrain or MeshDisplacement are
        // accepted as ground.
        int groundMask = LayerMask.GetMask("Terrain", "Building", "World", "WorldLarge", "Water", "WaterCollide", "MeshDisplacement", "Road", "Default");
        int terrainMask = LayerMask.GetMask("Terrain", "MeshDisplacement");

        // The ray is cast from far above so it starts over any geometry; validPoint stays zero
        // unless the point passes.
        point.y = 100000;

        validPoint = Vector3.zero;

        if (checkSystem)
        {
            if (!checkSystem.IsAreaValid(point))
            {
                return false;
            }
        }

        RaycastHit hit;

        // This first cast includes triggers, so a house or water volume, even one with a trigger
        // collider, rejects the point.
        if (Physics.Raycast(point, Vector3.down, out hit, float.MaxValue, groundMask, QueryTriggerInteraction.Collide))
        {
            if (hit.collider.GetComponentElseParent<BuyableHouse>())
            {
                return false;
            }

            if (hit.collider.GetComponentElseParent<Water>())
            {
                return false;
            }
        }

        // The second cast ignores triggers to find the solid surface, which must be on a terrain
        // layer and no steeper than about 37 degrees (a dot product with up of at least 0.8).
        if (Physics.Raycast(point, Vector3.down, out hit, float.MaxValue, groundMask, QueryTriggerInteraction.Ignore))
        {
            // Turns the hit object's layer index into a single-bit mask so it can be compared with
            // terrainMask.
            int triggerMask = 1 << hit.collider.gameObject.layer;

            if ((triggerMask & terrainMask) != 0)
            {
                if (Vector3.Dot(Vector3.up, hit.normal) >= 0.8f)
                {
                    validPoint = hit.point;

                    return true;
                }
            }
        }

        return false;
    }
    #endregion

    #region JobMission
    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        // If this client does not yet know the spot, it requests the job information instead of
        // showing anything.
        if (jobInformation.treasureSpotInstance)
        {
            jobInformation.treasureSpotInstance.Show(playerController);
        }
        else
        {
            ClientRequestJobInformation(playerController);
        }
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);

        if (jobInformation.treasureSpotInstance)
        {
            jobInformation.treasureSpotInstance.Hide(playerController);
        }
    }
    #endregion

    public void SetTreasureSettings(TreasureDifficulty treasureDifficulty, TreasureDifficultySettings settings)
    {
        if (jobInformation.treasureSpotInstance)
        {
            jobInformation.treasureSpotInstance.SetTreasureRadius(settings.detectionRadius);
        }

        // The refund flag decides between returning the cost to the initiator and filling the spot
        // with rewards.
        if (bRefundPlayer)
        {
            if (initiatorController)
            {
                PlayerControllerEmployment playerControllerEmployment = initiatorController.GetPlayerControllerEmployment();

                if (playerControllerEmployment)
                {
                    playerControllerEmployment.UpdateMoney(settings.cost);
                }
            }
        }
        else
        {
            PopulateTreasure(jobInformation.treasureSpotInstance, treasureDifficulty, settings);
        }
    }

    /// <summary>
    /// Builds one group per distinct money value, skipping null prefabs, and then orders the groups
    /// by ascending value.
    /// </summary>
    private List<TreasureMoneySort> GetSortedTreasure()
    {
        List<TreasureMoneySort> sorts = new List<TreasureMoneySort>();

        for (int i = 0; i < treasurePrefabs.Length; i++)
        {
            MoneyBag prefab = treasurePrefabs[i];

            if (!prefab)
            {
                continue;
            }

            TreasureMoneySort sort = null;

            for (int j = 0; j < sorts.Count; j++)
            {
                if (sorts[j].money == prefab.GetMoney())
                {
                    sort = sorts[j];
                }
            }

            if (sort == null)
            {
                sort = new TreasureMoneySort();
                sort.money = prefab.GetMoney();
                sorts.Add(sort);
            }

            if (sort != null)
            {
                sort.prefabs.Add(prefab);
            }
        }

        for (int i = 0; i < sorts.Count; i++)
        {
            // This swap over all index pairs leaves the list in ascending order: values 5, 1, 3
            // become 1, 3, 5, so the last group holds the most valuable bags.
            for (int j = 0; j < sorts.Count; j++)
            {
                if (sorts[i].money < sorts[j].money)
                {
                    TreasureMoneySort sort = sorts[i];
                    sorts[i] = sorts[j];
                    sorts[j] = sort;
                }
            }
        }

        return sorts;
    }

    private void PopulateTreasure(TreasureSpot treasureSpot, TreasureDifficulty treasureDifficulty, TreasureDifficultySettings settings)
    {
        if (!treasureSpot)
        {
            return;
        }

        // On a successful artifact roll, the spot holds only that one artifact and no money; a
        // failed roll, or an artifact without a DynamicObject, falls through to money.
        if (UnityEngine.Random.value <= settings.artifactChance)
        {
            if (artifactPrefabs != null && artifactPrefabs.Length > 0)
            {
                int index = UnityEngine.Random.Range(0, artifactPrefabs.Length);

                MuseumArtifact artifact = artifactPrefabs[index];
                if (artifact)
                {
                    TreasureDugReward[] artifactRewards = new TreasureDugReward[1];
                    TreasureDugReward reward = new TreasureDugReward();
                    reward.dynamicObjectPrefab = artifact.GetComponent<DynamicObject>();

                    if (reward.dynamicObjectPrefab)
                    {
                        artifactRewards[0] = reward;

                        treasureSpot.SetRewards(artifactRewards);

                        return;
                    }
                }
            }
        }

        List<TreasureMoneySort> sorts = GetSortedTreasure();

        // The budget is the cost times a random factor between 1.2 and 2.5, truncated to an
        // integer: a cost of 100 with a factor of 1.5 gives 150.
        float overAmount = UnityEngine.Random.Range(1.2f, 2.5f);

        int budget = (int)((float)settings.cost * overAmount);

        List<TreasureDugReward> rewards = new List<TreasureDugReward>();

        if (sorts != null && sorts.Count > 0)
        {
            // Each pass takes a random bag from the most valuable group that still fits the
            // budget. With values 10, 50 and 100 and a budget of 150, it picks 100, then 50, and
            // stops at 0.
            while (budget > 0)
            {
                int max = sorts.Count - 1;

                MoneyBag moneyBag = null;

                while (max >= 0 && moneyBag == null)
                {
                    TreasureMoneySort sort = sorts[max];

                    if (sort.money <= budget)
                    {
                        moneyBag = sort.prefabs[UnityEngine.Random.Range(0, sort.prefabs.Count)];
                    }

                    max--;
                }

                if (moneyBag == null)
                {
                    // When even the smallest value no longer fits, the first array entry is used,
                    // or a bag of the smallest value if that entry is empty.
                    // The budget can then go below zero, which ends the loop, so the payout is at
                    // least the budget.
                    moneyBag = treasurePrefabs[0];

                    if (moneyBag == null)
                    {
                        moneyBag = sorts[0].prefabs[0];
                    }
                }

                if (moneyBag != null)
                {
                    budget -= moneyBag.GetMoney();

                    TreasureDugReward reward = new TreasureDugReward();
                    reward.dynamicObjectPrefab = moneyBag.GetComponent<DynamicObject>();
                    rewards.Add(reward);
                }
            }
        }

        // If there are no money groups, the spot receives an empty reward array.
        treasureSpot.SetRewards(rewards.ToArray());
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }

    private void OnDrawGizmosSelected()
    {
        // The fixed seed makes every redraw show the same 5000 samples, and it also resets Unity's
        // global random state.
        UnityEngine.Random.InitState(0);

        for (int i = 0; i < 5000; i++)
        {
            Vector3 validSpot;

            if (GetValidSpot(out validSpot))
            {
                Gizmos.color = Color.red;

                Gizmos.DrawSphere(validSpot, 1);
            }
        }
    }
}
