/*
 * Runs a networked delivery job. On the server, StartJob spawns vehicles and delivery items and
 * collects the spawned items in jobInformation.deliveryItems. It sends that list to clients once
 * every data entry has been answered. Items reaching the endpoint come back through
 * OnItemDelivered, which removes and destroys them, tells each job player's client to play a
 * throttled sound, and completes the job when the list empties; ServerUpdate fails the job if a
 * listed item disappears first. Per-player icons and arrows are shown in OnClientJobInformation
 * and hidden in OnClientJobFinished. Teardown clears the items, may wait on
 * DeliveryJobMissionDestroyAnimationOverride, then vanishes the child characters.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

//Generic job
public class DeliveryJobMission : JobMission
{
    //Job - Delivery Reward
    [SerializeField] private int moneyBagReward = 40;

    //Job - Delivery Sounds
    private const float ItemDeliveredSoundInterval = 0.2f;
    /// <summary>
    /// The sound is throttled by ItemDeliveredSoundInterval: deliveries at 1.00 s and 1.15 s play
    /// it once, and another at 1.25 s plays it again.
    /// </summary>
    [SerializeField, EventRef] private string itemDeliveredSound = "event:/UI/UI_DeliverItem";

    //Delivery Items
    [SerializeField] private bool bRequirePlayerGrabbing = true;
    [Header("Delivery Item")]
    [SerializeField] private JobDeliveryItemData[] deliveryItemsData;
    /// <summary>
    /// Points are reused in a cycle when there are more items than points; see StartJob.
    /// </summary>
    [SerializeField] private Transform[] deliveryItemSpawnPoints;

    //Spawning
    [Header("Vehicle")]
    [SerializeField] private Transform[] vehicleSpawnPoints;
    [SerializeField] private PlayerVehicle[] vehiclePrefabs;
    /// <summary>
    /// Passed to the PlayerVehicleLimitSpawner in VehicleSpawning.
    /// </summary>
    [SerializeField] private int vehicleLimit = 2;

    [Header("End Point")]
    [SerializeField] private DeliveryEndpointTrigger deliveryEndpointTrigger;
    [SerializeField] private Sprite deliveryEndpointIconSprite;

    //RPCs
    private byte RPC_CLIENT_ON_ITEM_DELIVERED;

    //Extra
    private float itemDeliveredSoundTime;
    /// <summary>
    /// Found once in Awake. They are hidden locally at load, reappear when the job starts, and
    /// vanish at teardown or when the network object is destroyed.
    /// </summary>
    private CharacterCustomize[] allCharacters;
    /// <summary>
    /// Set when DestoryJob begins teardown, so any later call returns at once.
    /// </summary>
    private bool bDestroyedTriggered;

    //Job MISC
    private DeliveryJobInformation jobInformation = new DeliveryJobInformation();

    protected override void Awake()
    {
        base.Awake();

        allCharacters = GetComponentsInChildren<CharacterCustomize>();

        // Hiding is local to this machine; StartJob makes the characters reappear on the server
        // when the job begins.
        for(int i = 0; i < allCharacters.Length; i++)
        {
            VanishComponent.SetVisibleLocal(allCharacters[i].gameObject, false);
        }
    }

    protected override void OnValidate()
    {
        base.OnValidate();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // The id returned here is what OnItemDelivered uses to reach ClientOnItemDelivered on
        // clients.
        RPC_CLIENT_ON_ITEM_DELIVERED = networkObject.RegisterRPC(ClientOnItemDelivered);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        //Make sure to vanish all characters when destroyed.
        networkObject.onDestroy.AddCallback(OnNetworkDestroy);
    }

    /// <summary>
    /// The truth check skips characters that Unity has already destroyed.
    /// </summary>
    private void OnNetworkDestroy(HawkNetworkObject networkObject)
    {
        for (int i = 0; i < allCharacters.Length; i++)
        {
            if (allCharacters[i])
            {
                VanishComponent.VanishLocal(allCharacters[i].gameObject);
            }
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
    }

    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        // Spawning and the base start happen only on the server; clients learn the items from the
        // job information message.
        if (!networkObject.IsServer())
        {
            return;
        }

        VehicleSpawning(jobDispensor);

        for (int i = 0; i < allCharacters.Length; i++)
        {
            if (allCharacters[i])
            {
                VanishComponent.Reappear(allCharacters[i].gameObject);
            }
        }

        //Spawn Items and Request Endpoint
        if (deliveryItemSpawnPoints != null && deliveryItemSpawnPoints.Length > 0 && deliveryItemsData != null)
        {
            // Counts both spawn callbacks and skipped entries. Every closure shares this one
            // variable, so job information is sent once, when the count reaches the number of data
            // entries, whether callbacks arrive at once or later.
            int spawnedCount = 0;
            for (int i = 0; i < deliveryItemsData.Length; i++)
            {
                var deliveryItemData = deliveryItemsData[i];
                // With 5 items and 3 points, items 3 and 4 spawn at points 0 and 1.
                var itemSpawnPoint = deliveryItemSpawnPoints[i % deliveryItemSpawnPoints.Length];

                if (deliveryItemData && deliveryItemData.IsValid() && itemSpawnPoint)
                {
                    NetworkPrefab.SpawnNetworkPrefab(deliveryItemData.GetDeliveryItemPrefab(), delegate (HawkNetworkBehaviour deliveryItem)
                    {
                        spawnedCount++;

                        // A null result still counts toward spawnedCount but adds nothing to the
                        // list.
                        if (deliveryItem != null)
                        {
                            // OnItemDelivered ignores objects without a GrabStat, so each spawned
                            // item gets one here.
                            deliveryItem.gameObject.AddComponent<GrabStat>();

                            jobInformation.deliveryItems.Add(deliveryItem);
                        }

                        //Make sure they're networked when they appear.
                        if (spawnedCount == deliveryItemsData.Length)
                        {
                            ServerSendJobInformation();
                        }
                    }, itemSpawnPoint.position, itemSpawnPoint.rotation, null /*Set the owner*/, false, true, false, true);
                }
                else
                {
                    // A skipped item counts as answered so job information is still sent.
                    spawnedCount++;

                    if (spawnedCount == deliveryItemsData.Length)
                    {
                        ServerSendJobInformation();
                    }
                }
            }
        }

        // With no data entries there is nothing to deliver, so the job fails at once.
        if (deliveryItemsData.Length == 0)
        {
            ServerJobFailed("Error - No items to deliver");
        }

        if (deliveryEndpointTrigger)
        {
            deliveryEndpointTrigger.SetDeliveryMission(this);
        }

        base.StartJob(jobDispensor,controllers);
    }

    /// <summary>
    /// Spawns one randomly chosen vehicle prefab at each spawn point through a
    /// PlayerVehicleLimitSpawner on this object. A point is skipped when a vehicle of that prefab
    /// already sits within 2 units of it.
    /// </summary>
    private void VehicleSpawning(JobDispensorBehaviour jobDispensor)
    {
        if (vehicleSpawnPoints == null || vehiclePrefabs == null)
        {
            return;
        }

        if (vehicleSpawnPoints.Length == 0 || vehiclePrefabs.Length == 0)
        {
            return;
        }

        int vehicleMask = LayerMask.GetMask("Vehicle");
        PlayerVehicleLimitSpawner spawner = gameObject.GetOrAddComponent<PlayerVehicleLimitSpawner>();

        if (spawner)
        {
            var id = spawner.GetComponent<GUIDComponent>();

            //Use Dispensor's GUID to keep vehicles spawned.
            if (id)
            {
                id.SetGUID(jobDispensor.GetGUID());
            }

            spawner.SetLimit(vehicleLimit);

            for (int i = 0; i < vehicleSpawnPoints.Length; i++)
            {
                Transform vehicleSpawnPoint = vehicleSpawnPoints[i];

                if (vehicleSpawnPoint)
                {
                    // Integer Random.Range excludes the upper bound, so any index of
                    // vehiclePrefabs can be picked.
                    int prefabIndex = UnityEngine.Random.Range(0, vehiclePrefabs.Length);
                    var vehiclePrefab = vehiclePrefabs[prefabIndex];

                    if (vehiclePrefab)
                    {
                        // Only Vehicle-layer colliders within 2 units are found; trigger colliders
                        // are ignored.
                        Collider[] overlapedVehicles = Physics.OverlapSphere(vehicleSpawnPoint.position, 2f, vehicleMask, QueryTriggerInteraction.Ignore);
                        List<PlayerVehicle> foundVehicles = new List<PlayerVehicle>();

                        for (int j = 0; j < overlapedVehicles.Length; j++)
                        {
                            PlayerVehicle overlappedVehicle = overlapedVehicles[j].gameObject.GetComponentElseParent<PlayerVehicle>();

                            // A vehicle with several colliders is listed only once.
                            if (overlappedVehicle && !foundVehicles.Contains(overlappedVehicle))
                            {
                                foundVehicles.Add(overlappedVehicle);
                            }
                        }

                        //Is one of the vehicles the same as the one requested to spawn?
                        Guid prefabAssetId = vehiclePrefab.GetAssetId();
                        // The first found vehicle with the prefab's asset id is kept and spawning
                        // is skipped. Every other vehicle, including further matches, is
                        // destroyed: with matches A and B plus another C, A stays, B and C go, and
                        // nothing spawns.
                        bool bSpawnVehicle = true;
                        for (int j = 0; j < foundVehicles.Count; j++)
                        {
                            var vehicle = foundVehicles[j];

                            if (bSpawnVehicle && vehicle.GetAssetId() == prefabAssetId)
                            {
                                bSpawnVehicle = false;
                            }
                            else
                            {
                                vehicle.DestroyGameObject();
                            }
                        }

                        if (bSpawnVehicle)
                        {
                            spawner.ServerSpawn(vehiclePrefab.gameObject, null, vehicleSpawnPoint.position, vehicleSpawnPoint.rotation, null, true, true, false, true);
                        }
                    }
                }
            }
        }
    }

    ///////////////////////////////////////////////////////////////////////////////////
    //SERVER CALL
    public void OnItemDelivered(HawkNetworkBehaviour networkBehaviour)
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        // Objects without a GrabStat are ignored; StartJob adds one to each item it spawns.
        var grabStats = networkBehaviour.GetComponent<GrabStat>();

        if (grabStats)
        {
            if (grabStats.IsPlayersGrabbing() || !bRequirePlayerGrabbing)
            {
                // RemoveAll both checks that the item belongs to this job and makes a second
                // report of the same item do nothing.
                if (jobInformation.deliveryItems.RemoveAll(x => x == networkBehaviour) > 0)
                {
                    if (networkBehaviour.networkObject != null)
                    {
                        //SUCCESS
                        var controllers = GetControllersOnJob();
                        foreach (var controller in controllers)
                        {
                            if (controller)
                            {
                                // Each job player's owner receives the RPC, which plays the
                                // throttled delivered sound on that client.
                                networkObject.SendRPC(RPC_CLIENT_ON_ITEM_DELIVERED, controller.networkObject.GetOwner());
                            }
                        }

                        //Destroy it. Removed from the list above.
                        networkBehaviour.networkObject.Destroy();

                        // Removing the item before destroying it keeps ServerUpdate from failing
                        // the job; when the last item goes, the job completes.
                        if (jobInformation.deliveryItems.Count == 0)
                        {
                            ServerJobCompleted();
                        }
                    }
                }
            }
        }
    }

    private void OnItemDelivered_Internal()
    {
        // Several items delivered within 0.2 s of each other play a single sound.
        if (Time.time - itemDeliveredSoundTime >= ItemDeliveredSoundInterval)
        {
            itemDeliveredSoundTime = Time.time;
            RuntimeManager.PlayOneShot(itemDeliveredSound);
        }
    }

    /// <summary>
    /// Fail the job when a delivery item was destroyed.
    /// </summary>
    protected override void ServerUpdate()
    {
        base.ServerUpdate();

        if (jobInformation.deliveryItems != null)
        {
            for(int i = 0; i < jobInformation.deliveryItems.Count; i++)
            {
                // Equals(null) is true for a Unity object that has been destroyed, so an item lost
                // before delivery fails the job.
                if (jobInformation.deliveryItems[i].Equals(null))
                {
                    ServerJobFailed("Items were destroyed");
                }
            }
        }
    }

    public override void ServerJobCompleted(PlayerController playerController)
    {
        base.ServerJobCompleted(playerController);

        // The rewarded player is the one passed to the completion call.
        RewardManagerInstance.Instance.ServerReward(playerController, RewardType.MoneyBag, moneyBagReward);
    }

    /// <summary>
    /// Server finished the job and waiting for all clients to know.
    /// </summary>
    protected override void ServerJobFinished()
    {
        base.ServerJobFinished();
    }

    protected override void ClientUpdate()
    {
        base.ClientUpdate();
    }

    protected override void DestoryJob()
    {
        // Teardown runs only on the server, and bDestroyedTriggered lets it run only once.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (bDestroyedTriggered)
        {
            return;
        }

        bDestroyedTriggered = true;

        // Disabling the component stops its Unity update callbacks during teardown.
        enabled = false;

        // Items are removed first, whether or not the animation override delays the rest.
        DestroyAllSpawnedItems();

        var animationOverride = GetComponent<DeliveryJobMissionDestroyAnimationOverride>();

        if (animationOverride)
        {
            // The override calls ActualDestroyJob itself, possibly after its completion delay.
            animationOverride.DestroyOverride(ActualDestroyJob, this);
        }
        else
        {
            ActualDestroyJob();
        }
    }

    protected void DestroyAllSpawnedItems()
    {
        // Entries that are already destroyed or have lost their network object are skipped; the
        // list itself is left as it is.
        for (int i = 0; i < jobInformation.deliveryItems.Count; i++)
        {
            var deliveryItem = jobInformation.deliveryItems[i];

            if (deliveryItem)
            {
                //If not destroyed already...
                if (deliveryItem.networkObject != null)
                {
                    VanishComponent.VanishAndDestroy(deliveryItem.gameObject);
                }
            }
        }
    }

    private void ActualDestroyJob()
    {
        for (int i = 0; i < allCharacters.Length; i++)
        {
            if (allCharacters[i])
            {
                VanishComponent.Vanish(allCharacters[i].gameObject);
            }
        }

        // The base teardown is reached only here, after the characters vanish.
        base.DestoryJob();
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);

        if (jobInformation.deliveryItems != null)
        {
            //End Point
            var endPointMinimapIcon = deliveryEndpointTrigger.gameObject.GetComponent<MinimapIcon>();

            if (endPointMinimapIcon)
            {
                endPointMinimapIcon.Hide(playerController);
            }

            var endPointWorldIcon = deliveryEndpointTrigger.gameObject.GetComponent<WorldIcon>();
            if (endPointWorldIcon)
            {
                endPointWorldIcon.Hide(playerController);
            }

            // Hides each remaining item's minimap icon, arrow and world icon for this player only.
            for (int i = 0; i < jobInformation.deliveryItems.Count; i++)
            {
                var itemData = deliveryItemsData[i];
                var networkBehaviour = jobInformation.deliveryItems[i];

                if (networkBehaviour != null && itemData.IsValid())
                {
                    var minimapIcon = networkBehaviour.gameObject.GetComponent<MinimapIcon>();

                    if (minimapIcon)
                    {
                        minimapIcon.Hide(playerController);
                    }

                    var pointingArrow = networkBehaviour.GetComponentInChildren<PointingArrow>();
                    if (pointingArrow)
                    {
                        pointingArrow.Hide(playerController);
                    }

                    var worldIcon = networkBehaviour.gameObject.GetComponent<WorldIcon>();
                    if (worldIcon)
                    {
                        worldIcon.Hide(playerController);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Plays the item delivered sound on the client.
    /// </summary>
    protected virtual void ClientOnItemDelivered(HawkNetReader reader, HawkRPCInfo info)
    {
        OnItemDelivered_Internal();
    }

    /// <summary>
    /// Player Controller that wants to listen for the job started.
    /// Uses HawkNetworkMessage.
    /// </summary>
    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        if (jobInformation.deliveryItems != null)
        {
            //End Point
            var endPointMinimapIcon = deliveryEndpointTrigger.gameObject.GetOrAddComponent<MinimapIcon>();

            if (endPointMinimapIcon)
            {
                endPointMinimapIcon.Show(playerController);
                endPointMinimapIcon.SetIcon(deliveryEndpointIconSprite, MinimapCategory.ActiveJob);
                endPointMinimapIcon.SetClampToMinimap(true);
            }

            var endPointWorldIcon = deliveryEndpointTrigger.gameObject.GetOrAddComponent<WorldIcon>();
            if (endPointWorldIcon)
            {
                endPointWorldIcon.Show(playerController);
                endPointWorldIcon.SetSprite(deliveryEndpointIconSprite);
            }

            for (int i = 0; i < jobInformation.deliveryItems.Count; i++)
            {
                var itemData = deliveryItemsData[i];
                var networkBehaviour = jobInformation.deliveryItems[i];

                if (networkBehaviour != null && itemData.IsValid())
                {
                    var minimapIcon = networkBehaviour.gameObject.GetComponent<MinimapIcon>();

                    if (!minimapIcon)
                    {
                        //Only create when there is client.
                        minimapIcon = networkBehaviour.gameObject.AddComponent<MinimapIcon>();
                        // A new icon is first hidden for everyone, so only players passed to this
                        // method see it.
                        minimapIcon.HideAll();
                    }

                    if (minimapIcon)
                    {
                        minimapIcon.Show(playerController);
                        minimapIcon.SetIcon(itemData.GetDeliveryItemSprite(), MinimapCategory.ActiveJob);
                        minimapIcon.SetClampToMinimap(true);
                    }
                    
                    var pointingArrow = networkBehaviour.GetComponentInChildren<PointingArrow>();
                    if (!pointingArrow)
                    {
                        // An arrow is attached only when the item doesn't already have one.
                        pointingArrow = PointingArrow.AttachCreateInstance(networkBehaviour.gameObject.transform, 1.5f, true);
                    }

                    if (pointingArrow)
                    {
                        pointingArrow.Show(playerController);
                    }

                    var worldIcon = networkBehaviour.gameObject.GetOrAddComponent<WorldIcon>();
                    if (worldIcon)
                    {
                        worldIcon.Show(playerController);
                        worldIcon.SetSprite(itemData.GetDeliveryItemSprite());
                    }
                }
            }
        }
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }

    public Transform[] GetDeliveryItemSpawnPoints()
    {
        return deliveryItemSpawnPoints;
    }

    public DeliveryEndpointTrigger GetDeliveryEndpointTrigger()
    {
        return deliveryEndpointTrigger;
    }

    public HawkNetworkBehaviour GetFirstDeliveryObjectInstance()
    {
        // Returns null once every item has been delivered, or if none spawned.
        if (jobInformation.deliveryItems.Count > 0)
        {
            return jobInformation.deliveryItems[0];
        }

        return null;
    }

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        //Delivery Item Points

        if (deliveryItemSpawnPoints != null)
        {
            Gizmos.color = Color.magenta;

            for (int i = 0; i < deliveryItemSpawnPoints.Length; i++)
            {
                if (deliveryItemSpawnPoints[i])
                {
                    // Raising the unit cube by half a unit puts its bottom face at the spawn
                    // point.
                    Gizmos.DrawWireCube(deliveryItemSpawnPoints[i].position + Vector3.up * 0.5f, Vector3.one);
                }
            }
        }
    }
}
