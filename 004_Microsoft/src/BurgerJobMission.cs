/*
 * Runs a burger-making job for up to four players and scores it on the server. StartJob picks
 * random recipe indices into jobInformation, which GetJobInformationMessage hands to the base
 * class so clients build matching orders. ServerJobStarted moves players to enter spawns and shows
 * the first order. Each object landing on the plate is consumed and scored against the current
 * order, then orderIndex advances. State changes are sent by RPC to every player on the job, and
 * the job completes only if every order ended Show_Complete.
 */
using FMODUnity;
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(JobMissionTimer))]
public class BurgerJobMission : JobMission
{
    /// <summary>
    /// MaxPlayers sizes both spawn arrays and the player limit; MaxOrders is both the number of
    /// random picks in StartJob and the order count that ends the run in OnObjectOnPlate.
    /// </summary>
    const int MaxPlayers = 4;
    const int MaxOrders = 5;

    /// <summary>
    /// RPC id returned by RegisterRPCs and used by SetOrderState to push a slot's state to clients.
    /// </summary>
    byte RPC_CLIENT_BURGER_ORDER_STATE;

    [SerializeField] PlayerTriggerEvent quitEvent;
    [SerializeField] JobBurgerRecipeData[] potentialOrders;

    [Header("Burger Job")]
    [SerializeField] Transform[] playerEnterSpawns = new Transform[MaxPlayers];
    [SerializeField] Transform[] playerExitSpawns = new Transform[MaxPlayers];
    [SerializeField] ColliderTriggerEvent plateTriggerEvent;

    /// <summary>
    /// InitializeOrders pairs slot i with the i-th picked index, and clients only do so when the
    /// message holds exactly orders.Length indices.
    /// </summary>
    [SerializeField] BurgerOrder[] orders = new BurgerOrder[MaxOrders];
    [SerializeField] BurgerBell burgerBell;
    [SerializeField] int moneyPerCompletedOrder = 5;
    /// <summary>
    /// Grows by moneyPerCompletedOrder for each correct burger, and each player receives the full
    /// amount on exit; with the default 5, three correct orders pay 15 per player.
    /// </summary>
    int currentMoneyPerPlayer = 0;

    [SerializeField] JobBurgerRecipeData spiderBurgerRecipeData;
    [SerializeField] RewardPetData spiderBurgerPetReward;

    [Header("Sounds")]
    [SerializeField]
    [EventRef]
    private string successSound = "event:/Objects/BurgerJob/Objects_BurgerJob_BurgerSuccess";
    [EventRef]
    [SerializeField]
    private string failSound = "event:/Objects/BurgerJob/Objects_BurgerJob_BurgerFail";

    [SerializeField] string burgerOmaticGuidStr;

    /// <summary>
    /// The server fills it in StartJob; GetJobInformationMessage exposes it, and its indices drive
    /// InitializeOrders on server and clients alike.
    /// </summary>
    BurgerJobInformation jobInformation = new BurgerJobInformation();

    /// <summary>
    /// Replacement props spawned by child ReplaceProp components, network-destroyed when this
    /// mission is destroyed.
    /// </summary>
    List<HawkNetworkBehaviour> objectsToCleanUp = new List<HawkNetworkBehaviour>();

    /// <summary>
    /// Slot currently being served; -1 until ServerJobStarted, and once it passes the last slot
    /// OnObjectOnPlate ignores further plates.
    /// </summary>
    int orderIndex = -1;

    /// <summary>
    /// Time.time of the last accepted plate trigger, used for a 0.1 second debounce.
    /// </summary>
    float time;

    BurgerOmatic burgerOmatic;

    protected override void Awake()
    {
        base.Awake();

        SetMaxPlayers(MaxPlayers);

        ReplaceProp[] replacements = GetComponentsInChildren<ReplaceProp>();
        foreach (ReplaceProp x in replacements)
        {
            x.onSpawnedReplacement += (spawned) => objectsToCleanUp.Add(spawned);
        }

        if (quitEvent)
        {
            quitEvent.onPlayerEntered.AddListener(OnQuitMarkerEntered);
        }

        if (plateTriggerEvent)
        {
            plateTriggerEvent.onTriggerEnter.AddListener(OnObjectOnPlate);
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        
        // Without a GUID manager the BurgerOmatic is never looked up, so the pet reward never
        // fires.
        if(UnitySingleton<GUIDComponentManager>.Instance != null)
        {
            // Guid.Parse throws a FormatException if the serialized string is not a valid GUID.
            Guid burgerOmaticGuid = Guid.Parse(burgerOmaticGuidStr);
            GUIDComponent firstBurgerComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(burgerOmaticGuid);
            if(firstBurgerComponent != null)
            {
                OnBurgerOmaticAdded(firstBurgerComponent);
            }
            // Covers a BurgerOmatic assigned after this mission is enabled; one already present
            // was handled just above.
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(burgerOmaticGuid, OnBurgerOmaticAdded);
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        // Clean up our callback
        if (burgerOmatic)
        {
            burgerOmatic.onBurgerCreated -= OnBurgerCreated;
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_BURGER_ORDER_STATE = networkObject.RegisterRPC(ClientBurgerOrderState);
    }

    private void OnBurgerOmaticAdded(GUIDComponent guidComponent)
    {
        burgerOmatic = guidComponent.GetComponent<BurgerOmatic>();
        if(burgerOmatic)
        {
            // Removing first keeps a single subscription when both the direct lookup and the
            // assigned callback fire, or OnEnable runs again.
            burgerOmatic.onBurgerCreated -= OnBurgerCreated;
            burgerOmatic.onBurgerCreated += OnBurgerCreated;
        }
    }

    private void OnBurgerCreated(ConstructedBurger burger)
    {
        // Rewards the players on the job when the created burger's ingredients match the spider
        // recipe; each operand also guards against an unassigned asset.
        if (spiderBurgerRecipeData && spiderBurgerRecipeData.IsRecipe(burger.GetIngredients()) && spiderBurgerPetReward)
        {
            spiderBurgerPetReward.Reward(GetControllersOnJob());
        }
    }

    protected override void OnValidate()
    {
        base.OnValidate();

        // Keeps both spawn arrays exactly MaxPlayers long, since spawns are indexed by a player's
        // position in the job list.
        Array.Resize(ref playerEnterSpawns, MaxPlayers);
        Array.Resize(ref playerExitSpawns, MaxPlayers);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (objectsToCleanUp != null)
        {
            // Cleanup objects we spawned
            for (int i = objectsToCleanUp.Count - 1; i >= 0; i--)
            {
                HawkNetworkBehaviour x = objectsToCleanUp[i];
                if (x != null && x.networkObject != null)
                {
                    x.networkObject.Destroy();
                }
            }
        }
    }

    protected override void ServerUpdate()
    {
        base.ServerUpdate();
    }

    protected override void ClientUpdate()
    {
        base.ClientUpdate();
    }

    void InitializeOrders()
    {
        // Expects at least orders.Length picked indices; e.g. picks [2,0,2,1,3] give slot 0
        // potentialOrders[2] and slot 1 potentialOrders[0]. Null slots or recipes are left
        // untouched.
        for (int i = 0; i < orders.Length; i++)
        {
            JobBurgerRecipeData recipeData = potentialOrders[jobInformation.orderIndex[i]];
            BurgerOrder order = orders[i];

            if (order && recipeData)
            {
                order.InitializeRecipe(recipeData);
            }
        }
    }

    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        if (potentialOrders != null && potentialOrders.Length > 0)
        {
            // Random.Range with int bounds excludes the maximum, so with three recipes each pick
            // is 0, 1 or 2; recipes may repeat across slots.
            for (int i = 0; i < MaxOrders; i++)
            {
                jobInformation.orderIndex.Add((uint)UnityEngine.Random.Range(0, potentialOrders.Length));
            }
        }
        InitializeOrders();

        base.StartJob(jobDispensor, controllers);

        // No picks means potentialOrders was empty, so the job fails right after the base start.
        if (jobInformation.orderIndex.Count == 0)
        {
            ServerJobFailed("No orders");
        }
    }

    void OnObjectOnPlate(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // Debounces bursts such as several colliders of one object entering together; triggers
        // within 0.1 s of the last accepted one are ignored entirely.
        if (Time.time - time >= 0.1f)
        {
            time = Time.time;

            DynamicObject dynamicObject = collider.GetComponentElseParent<DynamicObject>();
            if (dynamicObject && orderIndex >= 0 && orderIndex < orders.Length)
            {
                // Any DynamicObject is consumed while a slot is active, whether or not it matches.
                dynamicObject.networkObject.Destroy();

                // Defaults to fail, so a non-burger object or a wrong recipe marks the slot as
                // failed.
                BurgerOrder.BurgerOrderState orderState = BurgerOrder.BurgerOrderState.Show_Fail;

                BurgerOrder currentOrder = orders[orderIndex];
                ConstructedBurger constructedBurger = dynamicObject as ConstructedBurger;
                if (constructedBurger && currentOrder && currentOrder.IsOrderCorrect(constructedBurger))
                {
                    orderState = BurgerOrder.BurgerOrderState.Show_Complete;
                    currentMoneyPerPlayer += moneyPerCompletedOrder;
                }
                SetOrderState(currentOrder, orderState);

                orderIndex++;
                // Compared with MaxOrders rather than orders.Length; the 1.5 second delay lets the
                // result show before the next order appears, and the lambda reads the orderIndex
                // field when it runs, not its value now.
                if (orderIndex < MaxOrders)
                {
                    StartCoroutine(NetworkCoroutine.Wait(1.5f, () => SetOrderState(orders[orderIndex], BurgerOrder.BurgerOrderState.Show)));
                }
                else
                {
                    // Final order
                    StartCoroutine(NetworkCoroutine.Wait(1.0f, () =>
                    {
                        // Did we complete all the orders correctly?
                        bool bOrderFailed = false;
                        // A single slot not in Show_Complete fails the whole job, e.g. four
                        // correct and one failed still fails.
                        foreach (BurgerOrder x in orders)
                        {
                            if (x.GetBurgerOrderState() != BurgerOrder.BurgerOrderState.Show_Complete)
                            {
                                bOrderFailed = true;
                                break;
                            }
                        }

                        if (bOrderFailed)
                        {
                            ServerJobFailed("Didn't complete all the orders to perfection");
                        }
                        else
                        {
                            ServerJobCompleted();
                        }
                    }));
                }
            }
        }
    }

    /// <summary>
    /// For each player at list position i: subscribes to their destruction, asks them to leave any
    /// entered ActionEnterExitInteract and moves them to playerEnterSpawns[i]. Players still in an
    /// action afterwards are quit from the job, and orderIndex is only set once every player has
    /// been placed.
    /// </summary>
    public override void ServerJobStarted()
    {
        base.ServerJobStarted();

        List<PlayerController> playerControllers = GetControllersOnJob();
        if (potentialOrders == null || potentialOrders.Length == 0)
        {
            ServerJobFailed("Job not setup properly");
            return;
        }
        if (orders == null || orders.Length == 0)
        {
            ServerJobFailed("Job not setup properly");
            return;
        }

        for (int i = 0; i < playerControllers.Count; i++)
        {
            PlayerController playerController = playerControllers[i];
            if (playerController != null)
            {
                playerController.onServerPlayerDestroyed += OnServerPlayerDestroyed;

                PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();

                if (playerControllerInteractor)
                {
                    if (playerControllerInteractor.GetEnteredAction() is ActionEnterExitInteract enterExitInteract)
                    {
                        // RequestExit runs before the HasEnteredAction check below, so a player
                        // still in an action after it is removed through QuitJob.
                        enterExitInteract.RequestExit(playerController);
                    }
                }

                PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
                if (playerCharacter && playerControllerInteractor && !playerControllerInteractor.HasEnteredAction())
                {
                    Transform spawn = playerEnterSpawns[i];
                    if (spawn)
                    {
                        playerCharacter.SetPlayerPositionAndRotation(spawn.position, spawn.rotation);
                    }
                    else
                    {
                        // A missing enter spawn fails the whole job and skips the remaining
                        // players and the first order.
                        Debug.LogError($"{GetType()} Player spawn is null at index: {i}", gameObject);
                        ServerJobFailed("Job Error!");
                        return;
                    }
                }
                else
                {
                    QuitJob(playerController);
                }
            }
        }

        orderIndex = 0;
        SetOrderState(orders[orderIndex], BurgerOrder.BurgerOrderState.Show);
    }

    /// <summary>
    /// Applies a state to a slot locally; on the server, and only when bServerReplicate is true, it
    /// finds the slot's index and sends index and state as two bytes to the owner of each
    /// controller on the job. Clients pass false so a received state is not sent again.
    /// </summary>
    void SetOrderState(BurgerOrder order, BurgerOrder.BurgerOrderState state, bool bServerReplicate = true)
    {
        if (!order)
        {
            return;
        }

        order.SetOrderState(state);

        if (networkObject.IsServer() && bServerReplicate)
        {
            // An order that is not in the array is applied locally but never replicated.
            int orderIdx = Array.FindIndex(orders, x => x == order);
            if (orderIdx >= 0)
            {
                List<PlayerController> controllers = GetControllersOnJob();
                foreach (PlayerController controller in controllers)
                {
                    networkObject.SendRPC(RPC_CLIENT_BURGER_ORDER_STATE, controller.networkObject.GetOwner(), (byte)orderIdx, (byte)state);
                }
            }
        }
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        // The exit spawn is chosen by the player's position in controllersOnJob, looked up before
        // the base call runs.
        int previousControllerIndex = controllersOnJob.FindIndex(x => x == playerController);
        if (previousControllerIndex >= 0 && previousControllerIndex < playerExitSpawns.Length)
        {
            Transform spawn = playerExitSpawns[previousControllerIndex];
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();

            if (playerCharacter && spawn)
            {
                playerCharacter.SetPlayerPositionAndRotation(spawn.position, spawn.rotation);

                // The money bag is placed one unit in front of the spawn, e.g. a spawn at (0,0,0)
                // facing +Z drops it at (0,0,1).
                Vector3 position = spawn.position + spawn.forward;
                UnitySingleton<RewardManager>.Instance?.ServerReward(playerController, RewardType.MoneyBag, currentMoneyPerPlayer, position, spawn.rotation);
            }
        }

        base.ServerJobFinished(playerController);
    }

    /// <summary>
    /// Unlike ServerJobFinished, a player who leaves is always placed at exit spawn 0, yet still
    /// receives the money earned so far.
    /// </summary>
    protected override void OnServerPlayerLeftJob(PlayerController controller)
    {
        base.OnServerPlayerLeftJob(controller);

        // Drops the subscription added in ServerJobStarted so a later destruction does not quit
        // them again.
        controller.onServerPlayerDestroyed -= OnServerPlayerDestroyed;

        PlayerCharacter playerCharacter = controller.GetPlayerCharacter();
        if (playerCharacter && playerExitSpawns != null && playerExitSpawns.Length > 0)
        {
            Transform spawn = playerExitSpawns[0];
            if (spawn)
            {
                playerCharacter.SetPlayerPositionAndRotation(spawn.position, spawn.rotation);

                Vector3 position = spawn.position + spawn.forward;
                UnitySingleton<RewardManager>.Instance?.ServerReward(controller, RewardType.MoneyBag, currentMoneyPerPlayer, position, spawn.rotation);
            }
        }
    }

    void OnServerPlayerDestroyed(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        QuitJob(playerController);
    }

    void OnQuitMarkerEntered(PlayerCharacter playerCharacter)
    {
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

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        // Clients rebuild orders only when the message holds one index per slot; an empty or
        // partial message leaves the slots as they are.
        if (jobInformation == null || jobInformation.orderIndex.Count != orders.Length)
        {
            return;
        }
        InitializeOrders();
    }

    void ClientBurgerOrderState(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        // Reads the two bytes in the order SetOrderState sends them; this local orderIndex shadows
        // the field.
        uint orderIndex = reader.ReadByte();
        BurgerOrder.BurgerOrderState orderState = (BurgerOrder.BurgerOrderState)reader.ReadByte();

        if (orderIndex >= 0 && orderIndex < orders.Length)
        {
            // Ensure we set the state, the burger order prefab might not be spawned on our client yet
            SetOrderState(orders[orderIndex], orderState, false);
        }

        // Sounds follow the received state even when the index is outside the order array.
        if (orderState == BurgerOrder.BurgerOrderState.Show)
        {
            if (burgerBell)
            {
                burgerBell.PlayBurgerBell(false);
            }
        }
        else if(orderState == BurgerOrder.BurgerOrderState.Show_Fail)
        {
            RuntimeManager.PlayOneShot(failSound);
        }
        else if(orderState == BurgerOrder.BurgerOrderState.Show_Complete)
        {
            RuntimeManager.PlayOneShot(successSound);
        }
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        Gizmos.color = Color.blue;

        if (playerEnterSpawns != null)
        {
            foreach (Transform x in playerEnterSpawns)
            {
                if (x)
                {
                    // Draws a unit cube raised half a unit so it sits on the spawn point; blue
                    // marks enter spawns and cyan exit spawns.
                    Gizmos.DrawWireCube(x.position + (Vector3.up * 0.5f), Vector3.one);
                }
            }
        }

        Gizmos.color = Color.cyan;

        if (playerExitSpawns != null)
        {
            foreach (Transform x in playerExitSpawns)
            {
                if (x)
                {
                    Gizmos.DrawWireCube(x.position + (Vector3.up * 0.5f), Vector3.one);
                }
            }
        }
    }
}
