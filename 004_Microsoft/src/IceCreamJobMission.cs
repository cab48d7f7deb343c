/*
 * Runs an ice cream order job and mirrors its order board on clients. StartJob builds a random
 * queue of orders, fills the on-screen slots from it and spawns each player at its own spawn
 * point. A bucket entering the delivery trigger is compared with the shown orders. A match counts
 * a delivery and refills that slot from the queue, and the bucket and its scoops are destroyed
 * either way. Once the queue is spent and every slot is empty, the job ends. Slots reach clients
 * as an IceCreamJobOrderDisplay message, and finishing players leave through exit points with
 * money per delivery.
 */
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;

/// <summary>
/// Network message holding the order slots, each an index into typesOfIceCream or -1 for empty,
/// plus the id of the slot that just changed. The slot count is written as a single byte, so it
/// holds 0 to 255.
/// </summary>
public class IceCreamJobOrderDisplay : IHawkMessage
{
    public short[] orders;
    public short orderUpdateid;

    public void Deserialize(HawkNetReader reader)
    {
        byte count = reader.ReadByte();
        // Reuses the existing array when the incoming count matches, so repeated updates do not
        // allocate.
        if (orders == null || orders.Length != count)
        {
            orders = new short[count];
        }

        for (int i = 0; i < count; i++)
        {
            orders[i] = reader.ReadInt16();
        }

        // Read after the orders, in the same order that Serialize writes them.
        orderUpdateid = reader.ReadInt16();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((byte)orders.Length);

        for (int i = 0; i < orders.Length; ++i)
        {
            writer.Write(orders[i]);
        }

        writer.Write(orderUpdateid);
    }
}

public class IceCreamJobMission : JobMission
{
    /// <summary>
    /// This is the length of the random order queue. It is also the delivery count that
    /// ServerOnFinishedIceCreamJob needs to complete the job.
    /// </summary>
    [SerializeField] private int maxOrders = 5;
    /// <summary>
    /// Paid per successful delivery on exit and shown in the objective text; for example, 3
    /// deliveries at 5 gives 15.
    /// </summary>
    [SerializeField] private int moneyPerOrder = 5;
    [SerializeField] private IceCreamJobOrderScriptableObject[] typesOfIceCream;
    [SerializeField] private ColliderTriggerEvent deliveryTrigger;
    [SerializeField] private PlayerTriggerEvent quitTrigger;
    [SerializeField] private IceCreamOrderDisplay orderDisplay;
    [SerializeField] private PlayerCharacterSpawnPoint[] spawnPoints;
    [SerializeField] private PlayerCharacterSpawnPoint[] exitPoints;
    [SerializeField, EventRef] private string deliverySound;
    [SerializeField, EventRef] private string failureSound;
    [SerializeField] private LocalizedString objectiveString;

    private byte RPC_CLIENT_ON_SUCCESSFUL_DELIVERY;
    private byte RPC_CLIENT_ON_FAILED_DELIVERY;
    private byte RPC_CLIENT_UPDATE_ORDERS;

    /// <summary>
    /// Holds the delivery count. It is returned as the job information message sent to clients.
    /// </summary>
    private IceCreamJobInformation jobInformation = new IceCreamJobInformation();
    private IceCreamJobOrderDisplay orderDisplayData = new IceCreamJobOrderDisplay();

    /// <summary>
    /// Queue of randomly chosen type indexes. nextOrderIndex is the next entry to move onto a freed
    /// slot.
    /// </summary>
    private short[] allOrdersIndexes;
    private short nextOrderIndex;
    /// <summary>
    /// Number of exit points used so far; each finishing player takes the next one.
    /// </summary>
    private int exitCount;

    /// <summary>
    /// The last bucket seen and when it was seen, used to ignore quick repeated trigger entries by
    /// the same bucket.
    /// </summary>
    private IceCreamBucket previousBucket;
    private float previousBucketTime;

    protected override void Awake()
    {
        base.Awake();

        // Players are capped by the shorter of the two arrays, because StartJob indexes
        // spawnPoints per player and ServerJobFinished uses one exit point per player. For
        // example, 4 spawn points and 3 exit points gives 3.
        maxPlayers = (uint)Mathf.Min(spawnPoints.Length, exitPoints.Length);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_ON_SUCCESSFUL_DELIVERY = networkObject.RegisterRPC(ClientOnSuccessfulDelivery);
        RPC_CLIENT_ON_FAILED_DELIVERY = networkObject.RegisterRPC(ClientOnFailedDelivery);
        RPC_CLIENT_UPDATE_ORDERS = networkObject.RegisterRPC(ClientUpdatOrders);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (deliveryTrigger)
        {
            deliveryTrigger.onTriggerEnter.AddListener(OnDeliveryTriggerEnter);
        }

        if (quitTrigger)
        {
            quitTrigger.onPlayerEntered.AddListener(OnPlayerEnteredQuitTrigger);
        }
    }

    private void OnPlayerEnteredQuitTrigger(PlayerCharacter playerCharacter)
    {
        // Only the server responds, and only for a character that has a controller.
        if (networkObject == null || !networkObject.IsServer() || !playerCharacter)
        {
            return;
        }

        PlayerController playerController = playerCharacter.GetPlayerController();
        if (playerController)
        {
            ServerShowRequestQuit(playerController);
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

    }

    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        // Builds the queue and sends the first slots before players are spawned and before the
        // base StartJob runs.
        CreateOrderList();

        BaseGamemode gamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
        if (gamemode)
        {
            for (int i = 0; i < controllers.Count; ++i)
            {
                // Player i is placed at spawnPoints[i], which matches the maxPlayers cap set in
                // Awake.
                gamemode.SpawnPlayerCharacter(controllers[i], (playerCharacter) =>
                {
                    if (playerCharacter)
                    {
                        CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
                        if (characterCustomize)
                        {
                            characterCustomize.ServerSetAllowCustoms(this, false);
                        }
                    }
                }, spawnPoints[i]);
            }
        }

        base.StartJob(jobDispensor, controllers);
    }

    public override void ServerJobStarted(PlayerController playerController)
    {
        base.ServerJobStarted(playerController);

        // Losing the character quits the player from the job. The handler is removed again in
        // ServerJobFinished.
        playerController.onServerPlayerDestroyed += OnServerPlayerDestroyed;
    }

    private void OnServerPlayerDestroyed(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        QuitJob(playerController);
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);

        playerController.onServerPlayerDestroyed -= OnServerPlayerDestroyed;

        BaseGamemode gamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
        // Exit points are handed out in order. Once all are used, further finishing players are
        // neither respawned nor paid here.
        if (exitPoints.Length > exitCount && gamemode)
        {
            PlayerCharacterSpawnPoint spawnPoint = exitPoints[exitCount++];

            gamemode.SpawnPlayerCharacter(playerController, null, spawnPoint: spawnPoint);

            Transform exitTransform = spawnPoint.GetSpawnTransform();
            if (exitTransform)
            {
                // Pays deliveries times moneyPerOrder one unit in front of and one unit above the
                // exit transform. For example, 4 deliveries at 5 each gives 20.
                UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, jobInformation.deliveried * moneyPerOrder, exitTransform.position + exitTransform.forward + exitTransform.up);
            }
        }
    }

    private void CreateOrderList()
    {
        // Random.Range with int arguments excludes the upper bound, so every entry is a valid
        // index into typesOfIceCream.
        allOrdersIndexes = new short[maxOrders];
        nextOrderIndex = 0;

        for (int i = 0; i < maxOrders; ++i)
        {
            allOrdersIndexes[i] = (short)Random.Range(0, typesOfIceCream.Length);
        }

        int maxSlots = orderDisplay.GetMaxOrdersAllowedOnScreen();
        orderDisplayData.orders = new short[maxSlots];

        // The first slots take queue entries, and any slots beyond the queue get -1. With 5 orders
        // and 3 slots, the slots hold entries 0 to 2 and nextOrderIndex becomes 3. With 2 orders
        // and 3 slots, the last slot is -1.
        int maxOrderSpawns = Mathf.Min(maxOrders, maxSlots);
        int i2 = 0;
        for (; i2 < maxOrderSpawns; ++i2)
        {
            orderDisplayData.orders[i2] = allOrdersIndexes[nextOrderIndex++];
        }

        for (; i2 < maxSlots; ++i2)
        {
            orderDisplayData.orders[i2] = -1;
        }

        ServerSendOrders();
    }

    private void ServerSendOrders()
    {
        // The cast to object skips any overloaded equality and checks only for a null reference.
        if ((object)networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_UPDATE_ORDERS, true, RPCRecievers.All, orderDisplayData.SerializeNonAlloc());
    }

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        List<PlayerController> playerControllers = GetLocalControllersOnJob();
        // Redraws the board when no local player is on the job, or only for the first local
        // player, so it is not redrawn once per local player.
        if (playerControllers.Count == 0 || playerControllers[0] == playerController)
        {
            UpdateDisplay();
        }

        if (objective)
        {
            // The objective text is formatted with the money earned so far.
            objective.SetJobObjective(objectiveString.GetLocalizedString(jobInformation.deliveried * moneyPerOrder), playerController);
        }
    }

    private void OnIceCreamBucketDelivered(IceCreamBucket iceCreamBucket)
    {
        List<IceCreamScoop> iceCreamScoops = iceCreamBucket.GetIceCreamScoops();
        // One entry per scoop; a scoop without an IceCreamScoopRenderer leaves its entry at the
        // default value.
        IceCreamData[] iceCreamDatas = new IceCreamData[iceCreamScoops.Count];
        for (int i = 0; i < iceCreamScoops.Count; ++i)
        {
            IceCreamScoopRenderer iceCreamScoopRenderer = iceCreamScoops[i].GetComponent<IceCreamScoopRenderer>();
            if (iceCreamScoopRenderer)
            {
                iceCreamDatas[i] = iceCreamScoopRenderer.GetIceCreamData();
            }
        }

        // Gives the slot index, not the type index, of the first shown order matching the scoops,
        // or -1 when none matches.
        short orderid = GetOrderIDWhichIsTheSame(iceCreamDatas);

        if (orderid >= 0)
        {
            OnIceCreamSuccessfullyDelivered();

            // NextOrder returns false only when the queue was already spent and the slot was
            // cleared. Only then can every slot be empty and the job end.
            if (!NextOrder(orderid) && HasFinishedAllOrders())
            {
                ServerOnFinishedIceCreamJob();
            }
        }
        else
        {
            OnIceCreamFailedDelivered();
        }

        // The bucket and its scoops are destroyed whether or not the delivery matched.
        iceCreamBucket.GetComponent<HawkNetworkBehaviour>().networkObject.Destroy();
        for (int i = 0; i < iceCreamScoops.Count; ++i)
        {
            HawkNetworkBehaviour hawkNetworkBehaviour = iceCreamScoops[i].GetComponent<HawkNetworkBehaviour>();
            if (hawkNetworkBehaviour)
            {
                hawkNetworkBehaviour.networkObject.Destroy();
            }
        }

        // Sends the updated delivery count to clients after every attempt.
        ServerSendJobInformation();
    }

    private void UpdateDisplay(short forceUpdateOrderid = -1)
    {
        if (orderDisplay && orderDisplayData.orders != null)
        {
            // Limited by both the message array and the display, so neither a longer nor a shorter
            // slot array indexes past either one.
            int slotCount = Mathf.Min(orderDisplayData.orders.Length, orderDisplay.GetMaxOrdersAllowedOnScreen());
            for (int i = 0; i < slotCount; ++i)
            {
                short orderidx = orderDisplayData.orders[i];
                // Negative or out-of-range ids, including -1, are shown as empty slots.
                if (orderidx >= 0 && orderidx < typesOfIceCream.Length)
                {
                    IceCreamJobOrderScriptableObject iceCreamJobOrderScriptableObject = typesOfIceCream[orderidx];
                    if (iceCreamJobOrderScriptableObject)
                    {
                        // Flags the slot whose index equals forceUpdateOrderid; the default of -1
                        // flags none.
                        orderDisplay.Set(i, iceCreamJobOrderScriptableObject, forceUpdateOrderid != -1 && forceUpdateOrderid == i);
                    }
                }
                else
                {
                    orderDisplay.SetEmpty(i);
                }
            }
        }
    }

    private short GetOrderIDWhichIsTheSame(IceCreamData[] iceCreamDatas)
    {
        // Scans slots from the lowest index, so when two slots ask for the same ice cream the
        // lower one is filled.
        for (short i = 0; i < orderDisplayData.orders.Length; ++i)
        {
            short orderidx = orderDisplayData.orders[i];
            if (orderidx >= 0 && orderidx < typesOfIceCream.Length)
            {
                IceCreamJobOrderScriptableObject iceCreamJobOrderScriptableObject = typesOfIceCream[orderidx];
                if (iceCreamJobOrderScriptableObject && iceCreamJobOrderScriptableObject.IsSame(iceCreamDatas))
                {
                    return i;
                }
            }
        }

        return -1;
    }

    private bool NextOrder(short orderid)
    {
        orderDisplayData.orderUpdateid = orderid;
        bool ret = true;
        // Once the queue is spent, the delivered slot is emptied instead of refilled. With 5
        // orders and 3 slots, the first two deliveries refill from entries 3 and 4, and from the
        // third delivery on, slots are emptied.
        if (nextOrderIndex >= allOrdersIndexes.Length)
        {
            orderDisplayData.orders[orderid] = -1;
            orderDisplayData.orderUpdateid = orderid;
            ret = false;
        }
        else
        {
            orderDisplayData.orders[orderid] = allOrdersIndexes[nextOrderIndex++];
        }

        // Clients receive the new slots together with the changed slot id, which UpdateDisplay
        // uses to flag that slot.
        ServerSendOrders();
        return ret;
    }

    private bool HasFinishedAllOrders()
    {
        // True only when no slot holds a non-negative id.
        for (int i = 0; i < orderDisplayData.orders.Length; ++i)
        {
            if (orderDisplayData.orders[i] >= 0)
            {
                return false;
            }
        }

        return true;
    }

    private void OnIceCreamFailedDelivered()
    {
        if ((object)networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // The failure RPC goes to the owner of each controller on the job.
        IterateControllersOnJob((x) =>
        {
            networkObject.SendRPC(RPC_CLIENT_ON_FAILED_DELIVERY, x.networkObject.GetOwner());
        });
    }

    private void OnIceCreamSuccessfullyDelivered()
    {
        if ((object)networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Counted only on the server; clients learn the count through the job information message.
        jobInformation.deliveried++;

        IterateControllersOnJob((x) =>
        {
            networkObject.SendRPC(RPC_CLIENT_ON_SUCCESSFUL_DELIVERY, x.networkObject.GetOwner());
        });
    }

    private void ServerOnFinishedIceCreamJob()
    {
        // Reached only after a matching delivery leaves every slot empty.
        if (jobInformation.deliveried >= maxOrders)
        {
            ServerJobCompleted();
        }
        else
        {
            ServerJobFailed("Didn't complete enough orders");
        }
    }

    #region Callbacks
    private void OnDeliveryTriggerEnter(ColliderTriggerEvent arg0, Collider collider)
    {
        if ((object)networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        IceCreamBucket iceCreamBucket = collider.GetComponentElseParent<IceCreamBucket>();
        if (iceCreamBucket)
        {
            // The same bucket re-entering within 0.5 seconds is ignored, so repeated entries count
            // once; a different bucket is handled at once.
            if (iceCreamBucket != previousBucket || Time.time - previousBucketTime >= 0.5f)
            {
                previousBucketTime = Time.time;
                previousBucket = iceCreamBucket;

                OnIceCreamBucketDelivered(iceCreamBucket);
            }
        }
    }

    private void ClientUpdatOrders(HawkNetReader reader, HawkRPCInfo info)
    {
        // Clients replace their copy of the slots with the server's and redraw, flagging the slot
        // named by orderUpdateid.
        orderDisplayData.Deserialize(reader.ReadBytesAndSize());

        UpdateDisplay(orderDisplayData.orderUpdateid);
    }

    private void ClientOnFailedDelivery(HawkNetReader reader, HawkRPCInfo info)
    {
        // Plays nothing when no sound event is set.
        if (!string.IsNullOrEmpty(failureSound))
        {
            RuntimeManager.PlayOneShot(failureSound);
        }
    }

    private void ClientOnSuccessfulDelivery(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(deliverySound))
        {
            RuntimeManager.PlayOneShot(deliverySound);
        }
    }

    #endregion

    #region Get

    /// <summary>
    /// Returns the shared jobInformation instance, so its current delivery count is what gets sent.
    /// </summary>
    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }

    #endregion
}
