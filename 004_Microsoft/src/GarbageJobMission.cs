/*
 * Runs a garbage job on the server: it spawns a number of garbage bags at random spawn points,
 * tracks them in a networked list, and listens to garbage trucks reported by the vehicle manager.
 * A bag disposed through a truck earns money and leaves the list. A tracked bag destroyed any
 * other way counts as dumped and also lowers the job's total. When the list empties, the job
 * completes only if nothing was dumped, and the player is paid what was earned. Clients receive
 * the bag list, point arrows and minimap icons at the remaining bags, and update an objective from
 * the list size and the total.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Localization;
using HawkNetworking;

/// <summary>
/// Wire form of one bag reference, sent as the bag's network ID as a uint. On read, the ID is
/// looked up again, so a bag the client cannot find stays null; the job code drops null entries
/// later.
/// </summary>
internal struct GarbageBagObject : IHawkMessage
{
    public GarbageBag garbageBag;

    public void Deserialize(HawkNetReader reader)
    {
        uint networkID = reader.ReadUInt32();
        HawkNetworkBehaviour networkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(networkID);
        if(networkBehaviour)
        {
            garbageBag = networkBehaviour.GetComponent<GarbageBag>();
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        // A missing bag still writes an ID so that every entry keeps the same size.
        if(garbageBag)
        {
            writer.Write(garbageBag.GetNetworkObject().GetNetworkID());
        }
        else
        {
            writer.Write((uint)0);
        }
    }
}

/// <summary>
/// Job information sent to clients: count is the number of bags still counting toward the job, and
/// garbageBagObjects holds the bags not yet disposed of or dumped.
/// </summary>
internal class GarbageJobInformation : IHawkMessage
{
    public int count;
    public HawkMessageList<GarbageBagObject> garbageBagObjects = new HawkMessageList<GarbageBagObject>();

    public void Deserialize(HawkNetReader reader)
    {
        // count travels as a 16-bit value; amountOfGarbageBags is limited to 1–20 in the
        // inspector.
        count = reader.ReadInt16();
        garbageBagObjects.Deserialize(reader);
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((short)count);
        garbageBagObjects.Serialize(writer);
    }
}

public class GarbageJobMission : JobMission
{
    private byte RPC_CLIENT_GARBAGE_DISPOSED;

    [Header("Garbage Job")]
    [SerializeField]
    private GarbageBag[] garbagePrefabs;

    [SerializeField]
    private Transform garbageSpawnParent;

    [SerializeField]
    private int moneyPerBagDisposed = 5;

    [SerializeField]
    private LocalizedString objectiveString;

    [Header("Garbage Bags")]
    [Range(1, 20)]
    [SerializeField]
    private uint amountOfGarbageBags;

    [SerializeField]
    private Sprite garbageBagMinimapSprite;

    /// <summary>
    /// Server-side pay earned by disposals; it is paid out in ServerJobFinished.
    /// </summary>
    private int moneyEarnt;

    /// <summary>
    /// Trucks this job listens to; the Contains check in OnVehicleSpawned keeps each truck hooked
    /// only once.
    /// </summary>
    private List<GarbageTruck> garbageTrucks = new List<GarbageTruck>();
    private GarbageJobInformation jobInformation = new GarbageJobInformation();
    /// <summary>
    /// Count of bags destroyed without being disposed of; any nonzero value fails the job.
    /// </summary>
    private int bagsDumped;

    protected override void Awake()
    {
        base.Awake();

        // Trucks that exist before this mission are hooked here; later ones arrive through
        // onVehicleSpawned, which is subscribed in OnEnable.
        UnitySingleton<VehicleManager>.Instance.IterateVehicles((PlayerVehicle x) =>
        {
            OnVehicleSpawned(x);
        });
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        if (UnitySingleton<VehicleManager>.Instance)
        {
            UnitySingleton<VehicleManager>.Instance.onVehicleSpawned += OnVehicleSpawned;
            UnitySingleton<VehicleManager>.Instance.onVehicleDespawned += OnVehicleDespawned;
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (UnitySingleton<VehicleManager>.InstanceExists)
        {
            UnitySingleton<VehicleManager>.Instance.onVehicleSpawned -= OnVehicleSpawned;
            UnitySingleton<VehicleManager>.Instance.onVehicleDespawned -= OnVehicleDespawned;
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_GARBAGE_DISPOSED = networkObject.RegisterRPC(ClientGarbageDisposed);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (garbageTrucks != null)
        {
            foreach (GarbageTruck garbageTruck in garbageTrucks)
            {
                if (garbageTruck)
                {
                    // Unhooks every tracked truck so that none keeps calling into this destroyed
                    // mission.
                    garbageTruck.onGarbageDisposed -= OnServerGarbageDisposed;
                }
            }
        }
    }

    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        // Bags are spawned before base.StartJob runs, and only on the server; clients return
        // straight away.
        SpawnGarbageBags();

        base.StartJob(jobDispensor, controllers);
    }

    private void SpawnGarbageBags()
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        // With no prefabs or no spawn points, the job fails immediately.
        if (garbagePrefabs.Length == 0 || garbageSpawnParent.childCount == 0)
        {
            ServerJobFailed("Job Error");
            return;
        }

        int currentSpawned = 0;

        for (int i = 0; i < amountOfGarbageBags; ++i)
        {
            // The prefab and spawn point are picked at random for each bag, so two bags can share
            // a spawn point.
            int randPrefabIndex = UnityEngine.Random.Range(0, garbagePrefabs.Length);
            GarbageBag garbageBagPrefab = garbagePrefabs[randPrefabIndex];

            if (garbageBagPrefab)
            {
                int randSpawnPosIndex = UnityEngine.Random.Range(0, garbageSpawnParent.childCount);
                Transform garbageSpawnPos = garbageSpawnParent.GetChild(randSpawnPosIndex);

                if (garbageSpawnPos)
                {
                    // Spawning completes in a callback. Each finished spawn is counted, registers
                    // the dump callback and joins the list, and the job information is sent once
                    // the count reaches amountOfGarbageBags.
                    NetworkPrefab.SpawnNetworkPrefab(garbageBagPrefab.gameObject, (HawkNetworkBehaviour garbageBagNetworkIObject) =>
                    {
                        ++currentSpawned;

                        if (garbageBagNetworkIObject)
                        {
                            GarbageBag garbageBag = garbageBagNetworkIObject.GetComponent<GarbageBag>();
                            if (garbageBag)
                            {
                                garbageBag.GetNetworkObject().onDestroy.AddCallback(OnServerGarbageBagDumped);

                                GarbageBagObject garbageBagObject = new GarbageBagObject();
                                garbageBagObject.garbageBag = garbageBag;
                                jobInformation.garbageBagObjects.Add(garbageBagObject);
                            }
                        }

                        if (currentSpawned == amountOfGarbageBags)
                        {
                            ServerSendJobInformation();
                        }
                    }, garbageSpawnPos.position, garbageSpawnPos.rotation);
                }
            }
        }

        // count is set from the list as it stands right after the loop.
        jobInformation.count = jobInformation.garbageBagObjects.Count;
    }

    protected override void DestoryJob()
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        // Bags are removed before base.DestoryJob runs; clients skip both steps.
        DestroyAllGarbageBags();

        base.DestoryJob();
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);

        Transform playerTransform = playerController.GetPlayerTransform();
        if (playerTransform)
        {
            // Pays moneyEarnt as a money bag 5 units above the player; for example, 4 bags
            // disposed of at 5 each gives 20.
            UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, moneyEarnt, playerTransform.position + Vector3.up * 5.0f, playerTransform.rotation);
        }
    }

    private void DestroyAllGarbageBags()
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        foreach (GarbageBagObject garbageBagObject in jobInformation.garbageBagObjects)
        {
            if (garbageBagObject.garbageBag)
            {
                // The dump callback is removed before each bag is destroyed, so clearing the job
                // does not count as dumping.
                garbageBagObject.garbageBag.GetNetworkObject().onDestroy.RemoveCallback(OnServerGarbageBagDumped);
                garbageBagObject.garbageBag.GetNetworkObject().Destroy();
            }
        }

        jobInformation.garbageBagObjects.Clear();
    }

    private void OnVehicleSpawned(PlayerVehicle playerVehicle)
    {
        GarbageTruck garbageTruck = playerVehicle as GarbageTruck;
        if (garbageTruck)
        {
            if (garbageTrucks.Contains(garbageTruck) == false)
            {
                garbageTruck.onGarbageDisposed += OnServerGarbageDisposed;
				garbageTrucks.Add(garbageTruck);
			}           
		}
    }

    private void OnVehicleDespawned(PlayerVehicle playerVehicle)
    {
        GarbageTruck garbageTruck = playerVehicle as GarbageTruck;
        if (garbageTruck)
        {
            // Unhooks a truck when it despawns so that no handler is left on it.
            garbageTruck.onGarbageDisposed -= OnServerGarbageDisposed;
            garbageTrucks.Remove(garbageTruck);
        }
    }

    private void OnServerGarbageDisposed(GarbageBag garbageBag)
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        // Returns early when the bag is not in this job's list, such as a bag from elsewhere or
        // one already handled.
        if (jobInformation.garbageBagObjects.RemoveAll((GarbageBagObject x) => x.garbageBag == garbageBag) == 0)
            return;

        moneyEarnt += moneyPerBagDisposed;

        // Removing the dump callback keeps the later destruction of the disposed bag from counting
        // as a dump.
        garbageBag.GetNetworkObject().onDestroy.RemoveCallback(OnServerGarbageBagDumped);

        // Also prunes entries whose bag no longer exists.
        jobInformation.garbageBagObjects.RemoveAll((GarbageBagObject x) => !x.garbageBag);

        // jobInformation.count is left unchanged here, so disposals raise the objective's progress
        // while dumps lower the total.
        ServerGarbageBagDisposed(garbageBag);

        HandleComplete();
    }

    private void OnServerGarbageBagDumped(HawkNetworkObject networkObject)
    {
        // Here networkObject is the parameter, meaning the destroyed bag's network object.
        if (!networkObject.IsServer())
        {
            return;
        }

        // Remove any bag that's a nullptr or the bag that has been destroyed
        jobInformation.garbageBagObjects.RemoveAll((GarbageBagObject x) => !x.garbageBag || x.garbageBag.GetNetworkObject() == networkObject);

        // A dump is both counted toward failure and taken off the total.
        ++bagsDumped;
        --jobInformation.count;
        ServerSendJobInformation();

        HandleComplete();
    }

    private void HandleComplete()
    {
        // Runs after each disposal or dump. Once no bags remain, a single dump is enough to fail:
        // 5 bags with 4 disposed of and 1 dumped fails.
        if (jobInformation.garbageBagObjects.Count == 0)
        {
            if (bagsDumped == 0)
            {
                ServerJobCompleted();
            }
            else
            {
                ServerJobFailed("You dumped bags");
            }

            return;
        }
    }

    private void ServerGarbageBagDisposed(GarbageBag garbageBag)
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        if (garbageBag)
        {
            // Server tell client this bag has been removed.
            IterateControllersOnJob((PlayerController controller) =>
            {
                // The payload is the player controller's network ID followed by the bag's network
                // ID, read in that order by ClientGarbageDisposed.
                networkObject.SendRPC(RPC_CLIENT_GARBAGE_DISPOSED, controller.networkObject.GetOwner(), controller.networkObject.GetNetworkID(), garbageBag.GetNetworkObject().GetNetworkID());
            });
        }
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);

        // Hide arrows that point towards our garbage bags
        foreach(GarbageBagObject garbageBagObject in jobInformation.garbageBagObjects)
        {
            if (garbageBagObject.garbageBag)
            {
                PointingArrow pointingArrow = garbageBagObject.garbageBag.GetComponentInChildren<PointingArrow>();
                if (pointingArrow)
                {
                    pointingArrow.Hide(playerController);
                }

                MinimapIcon minimapIcon = garbageBagObject.garbageBag.gameObject.GetComponent<MinimapIcon>();
                if (minimapIcon)
                {
                    minimapIcon.Hide(playerController);
                }
            }
        }
    }

    private void ClientGarbageDisposed(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only RPCs sent by the host are accepted.
        if (!info.sender.IsHost)
        {
            return;
        }

        uint playerControllerNetworkID = reader.ReadUInt32();
        uint networkBehaviourId = reader.ReadUInt32();

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerControllerNetworkID);
        // Only the local player's client updates its copy of the list and the objective.
        if (playerController && playerController.IsLocal())
        {
            DynamicObject dynamicObject = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<DynamicObject>(networkBehaviourId);
            if (dynamicObject)
            {
                GarbageBag garbageBag = dynamicObject.GetComponent<GarbageBag>();
                if (garbageBag)
                {
                    jobInformation.garbageBagObjects.RemoveAll((GarbageBagObject bag) => bag.garbageBag == garbageBag);

                    Debug.Log("Client: " + typeof(GarbageJobMission) + " GarbageBag disposed " + garbageBag);
                }
            }

            // Null entries are pruned even when the bag was not found.
            jobInformation.garbageBagObjects.RemoveAll((GarbageBagObject x) => !x.garbageBag);
            ClientUpdateObjective(playerController);
        }
    }

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        foreach (GarbageBagObject garbageBagObject in jobInformation.garbageBagObjects)
        {
            if (garbageBagObject.garbageBag)
            {
                // In the job mission we "Show" the pointing arrow because we don't want this arrow to be a world item
                PointingArrow pointingArrow = garbageBagObject.garbageBag.GetComponentInChildren<PointingArrow>();
                // An arrow is attached to the bag once, then shown for this player each time job
                // information arrives.
                if (!pointingArrow)
                {
                    pointingArrow = PointingArrow.AttachCreateInstance(garbageBagObject.garbageBag.transform, 2.0f, true);
                }

                if (pointingArrow)
                {
                    pointingArrow.Show(playerController);
                }

                // Show minimap icons for the garbage bags so the player knows where they are trying to go
                if (garbageBagMinimapSprite)
                {
                    // Minimap icons are made only when a sprite is assigned; a new icon gets
                    // HideAll before the per-player Show.
                    MinimapIcon minimapIcon = garbageBagObject.garbageBag.gameObject.GetComponent<MinimapIcon>();
                    if (!minimapIcon)
                    {
                        minimapIcon = garbageBagObject.garbageBag.gameObject.AddComponent<MinimapIcon>();
                        minimapIcon.HideAll();
                    }

                    if (minimapIcon)
                    {
                        minimapIcon.SetClampToMinimap(true);
                        minimapIcon.SetIcon(garbageBagMinimapSprite, MinimapCategory.ActiveJob);
                        minimapIcon.Show(playerController);
                    }
                }
            }
        }

        ClientUpdateObjective(playerController);
    }

    private void ClientUpdateObjective(PlayerController playerController)
    {
        if (!playerController || !playerController.IsLocal())
        {
            return;
        }

        if (objective)
        {
            int currentBags = jobInformation.garbageBagObjects.Count;
            int totalBags = jobInformation.count;
            // Progress is disposed bags out of the current total. For example, with 5 bags and one
            // dumped, the total is 4 with 4 left, giving 0/4; disposing of one then shows 1/4. The
            // clamp keeps the value between 0 and the total.
            int difference = Mathf.Clamp(totalBags - currentBags, 0, totalBags);

            objective.SetJobObjective(objectiveString.GetLocalizedString(difference, totalBags), playerController);
        }
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }

    #region Editor Utils

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        Gizmos.color = Color.magenta;

        if (garbageSpawnParent)
        {
            foreach (Transform child in garbageSpawnParent)
            {
                // Each spawn point is drawn as a unit cube raised half a unit, so the cube sits on
                // the point.
                Gizmos.DrawWireCube(child.position + Vector3.up * 0.5f, Vector3.one);
            }
        }
    }

    #endregion
}
