/*
 * Drives a networked road vehicle along a chain of road nodes and seats NPC passengers in it. Each
 * SimulateVehicle call first works out throttle, steering and brake from the current target node.
 * It then lets the PlayerVehicleSensors readings override those values, turns a brake request into
 * reverse throttle or handbrake, and passes the resulting VehicleRoadInput to the movement
 * component. Spawning, reseating and removing NPCs happen only on the server, and the network
 * object that gates this may arrive after Start. A collision with a player-driven vehicle can
 * start a timed road-rage chase toward that vehicle with a toggling horn. When a destructable
 * replacement vehicle appears, a new instance of this component is added to it and the seated NPCs
 * move across to it.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Allows player npc's to simulate world/event vehicles by automatically driving with npc's within on their seats.
/// </summary>
[DisallowMultipleComponent]
public class PlayerVehicleRoadAI : MonoBehaviour
{
    #region Constants

    /// <summary>
    /// Compared against the front sensor's closestDistance when a running road vehicle is ahead: at
    /// or under FullBrake the car brakes at any speed, under Close it brakes at 30 or more, and
    /// under Far it brakes at 50 or more.
    /// </summary>
    private const float DistanceSensorBeforeBrakeFar = 20f;
    private const float DistanceSensorBeforeBrakeFullBrake = 2f;
    private const float DistanceSensorBeforeBrakeClose = 10f;
    /// <summary>
    /// Also the speed above which the car throttles back once it is within 30 units of the last
    /// node of a road.
    /// </summary>
    private const float DistanceSensorBeforeBrakeSpeedClose = 30f;
    private const float DistanceSensorBeforeBrakeSpeedFar = 50f;

    /// <summary>
    /// A running road vehicle ahead that is reversing within this distance makes this car reverse
    /// as well.
    /// </summary>
    private const float DistanceUntillReverseLikeFrontVehicle = 20f;
    private const float DistanceUntillReverseIsFinished = 10f;

    /// <summary>
    /// A percentage, divided by 100 where it is rolled, so 10 gives a 10% chance on each qualifying
    /// collision.
    /// </summary>
    private const float RoadRageChance = 10f;
    /// <summary>
    /// Road rage lasts a random number of seconds between the min and max values, so 20 to 45
    /// seconds.
    /// </summary>
    private const float RoadRageLastTimeMin = 20f;
    private const float RoadRageLastTimeMax = 45f;
    
    #endregion
    
    /// <summary>
    /// Invoked last in OnDestroy, after traffic manager, NPC and movement cleanup.
    /// </summary>
    public System.Action onDestroy;

    #region Public:: Variables

    /// <summary>
    /// Editor-only hook: OnValidate passes this node to SetTargetNode so a route can be tried from
    /// the inspector.
    /// </summary>
    [SerializeField]  private RoadNodeBase targetNodeTest;

    #endregion
    
    #region Private:: Variables
    
    /// <summary>
    /// The same object as playerVehicle, seen through the road AI interface; null if the vehicle
    /// type does not implement it.
    /// </summary>
    private IPlayerVehicleRoadAI playerVehicleAI;
    private PlayerVehicle playerVehicle;
    private IPlayerVehicleRoadAIMovement playerVehicleMovement;
    private PlayerVehicleSensors vehicleSensors;
    private HawkNetworkObject networkObject;
    private WorldDynamicObject worldDynamicObject;
    private ActionEnterExitInteract actionEnter;

    /// <summary>
    /// The node the car steers toward. SetTargetNode is the only writer, and it also refreshes
    /// nextNode.
    /// </summary>
    private RoadNodeBase targetNode;
    private RoadNodeBase nextNode;
    
    /// <summary>
    /// Together with timeSinceTooClose, forms a 2.5 second reverse window followed by a cooldown
    /// when a non-vehicle obstacle is under 2 units ahead.
    /// </summary>
    private bool bTooCloseToObject;
    private float timeSinceTooClose;
    /// <summary>
    /// Kept across frames. SimulateVehicle rewrites throttle, steering and handbrake on every call,
    /// while the road-rage code owns bHorn.
    /// </summary>
    private VehicleRoadInput input;
    
    /// <summary>
    /// Road-rage state: the running coroutine, the player vehicle being chased, and the time of the
    /// last start or stop, which sets a 2 second collision cooldown.
    /// </summary>
    private Coroutine roadRageCoroutine;
    private PlayerVehicle roadRageVehicle;
    private bool bRoadRage;
    private float timeSinceRoadRage;

    /// <summary>
    /// Controllers of the NPCs seated by this AI, filled by NPCSetup. On the server OnDestroy
    /// destroys every entry, so each path that hands NPCs elsewhere clears this list first.
    /// </summary>
    private List<PlayerNPCController> npcs = new List<PlayerNPCController>();

    /// <summary>
    /// Stays true for pooled traffic vehicles. Replacement instances set it to false, which flips
    /// the return value of OnPreDestory and skips handing the vehicle back to the traffic manager.
    /// </summary>
    private bool bIsVehicleReusedAfterDestroyed = true;
    /// <summary>
    /// When false, OnEnable does not assign to the traffic manager and OnDestroy does not mark the
    /// vehicle unavailable.
    /// </summary>
    private bool bAssignToTrafficManager = true;

    private PlayerVehicleAINPCClothesOverride clothesOverride;

    /// <summary>
    /// Pending 20 second despawn started when the last controller leaves; entering or leaving again
    /// cancels it.
    /// </summary>
    private Coroutine destroyCoroutine;
    private PlayerVehicleRoadDestructable destructable;
    
    // Sensor readings
    private bool bHasSomethingFrontLeftCorner;
    private bool bHasSomethingFrontRightCorner;
    private bool bHasSomethingFront;
    /// <summary>
    /// Distance to the nearest hit. It is filled with the other readings by CheckSensors_Finish on
    /// every SimulateVehicleSensors call.
    /// </summary>
    private float closestDistance;
    private PlayerVehicleRoadMovement frontVehicleMovement;

    private Collider hitObject;
    private Vector3 hitPoint;

    #endregion
    
    #region Unity Callbacks:: Awake, OnDestroy, Start

    /// <summary>
    /// Caches sibling components and subscribes to their events. PlayerVehicle,
    /// ActionEnterExitInteract and WorldDynamicObject are dereferenced without a check, so they
    /// must be on the same object.
    /// </summary>
    private void Awake()
    {
        playerVehicle = GetComponent<PlayerVehicle>();
        playerVehicle.onVehicleDestroyed += OnVehicleDestroyed;
        playerVehicleAI = playerVehicle as IPlayerVehicleRoadAI;
        playerVehicleMovement = GetComponent<IPlayerVehicleRoadAIMovement>();
        vehicleSensors = GetComponent<PlayerVehicleSensors>();
        actionEnter = GetComponent<ActionEnterExitInteract>();
        actionEnter.onDriverChanged += OnDriverChanged;
        actionEnter.onPlayerEntered += OnPlayerEntered;
        actionEnter.onPlayerExited += OnPlayerExited;
        clothesOverride = GetComponent<PlayerVehicleAINPCClothesOverride>();
        worldDynamicObject = GetComponent<WorldDynamicObject>();
        worldDynamicObject.onPreDestory += OnPreDestory;

        // Stays off while the AI drives. OnDriverChanged turns it on once a player takes over the
        // vehicle.
        worldDynamicObject.SetMoveSceneOnChunkChanged(false);

        destructable = GetComponent<PlayerVehicleRoadDestructable>();
        if (destructable)
        {
            destructable.onServerDestructableVehicleReplaced += OnServerDestructableVehicleReplaced;
        }

        // May still be null here; Start then waits for the network start callback.
        networkObject = playerVehicle.networkObject;
    }

    private void OnVehicleDestroyed(PlayerVehicle playerVehicle)
    {
        ReplaceAllNpcsWithSpawnedDynamicNPCs();
    }

    /// <summary>
    /// Converts each seated NPC into a spawned dynamic NPC and empties the list. Because of this, a
    /// later server OnDestroy has nothing left to destroy.
    /// </summary>
    public void ReplaceAllNpcsWithSpawnedDynamicNPCs()
    {
        if (npcs != null && npcs.Count > 0)
        {
            foreach (PlayerNPCController playerNPCController in npcs)
            {
                PlayerNPCVehicle.ReplaceWithSpawnedDynamicNPC(playerNPCController);
            }
            
            npcs.Clear();
        }
    }

    private void OnDestroy()
    {
        if (actionEnter)
        {
            actionEnter.onDriverChanged -= OnDriverChanged;
            actionEnter.onPlayerEntered -= OnPlayerEntered;
            actionEnter.onPlayerExited -= OnPlayerExited;
        }

        if (playerVehicle)
        {
            // Fetched again before unsubscribing, so the handler is removed from the component on
            // this object.
            playerVehicle = GetComponent<PlayerVehicle>();
            playerVehicle.onVehicleDestroyed -= OnVehicleDestroyed;
        }

        // On the server, the network object of every NPC still listed is destroyed together with
        // the vehicle.
        if (networkObject != null && networkObject.IsServer())
        {
            foreach (PlayerNPCController playerNPCController in npcs)
            {
                playerNPCController.networkObject.Destroy();
            }
        }

        if (worldDynamicObject)
        {
            worldDynamicObject.onPreDestory -= OnPreDestory;
        }
        
        // MakeUnavaliable runs only for vehicles that the traffic manager handles. Unassign always
        // runs whenever a manager exists.
        if (UnitySingleton<TrafficManager>.InstanceExists)
        {
            if (bAssignToTrafficManager)
            {
                UnitySingleton<TrafficManager>.GetRawInstance().MakeUnavaliable(this);
            }

            UnitySingleton<TrafficManager>.GetRawInstance().Unassign(this);
        }

        if (playerVehicleMovement != null)
        {
            playerVehicleMovement.Reset();
        }

        if (destructable)
        {
            destructable.onServerDestructableVehicleReplaced -= OnServerDestructableVehicleReplaced;
        }

        if (playerVehicle)
        {
            playerVehicle.RemoveNotAllowedOptimizationHandle(this);
        }
        
        onDestroy?.Invoke();
    }

    /// <summary>
    /// Without a network object yet, the server setup is deferred to the vehicle's network start
    /// callback.
    /// </summary>
    private void Start()
    {
        if (networkObject != null)
        {
            OnNetworkReady();
        }
        else
        {
            playerVehicle.networkStart.AddCallback(x =>
            {
                networkObject = x;
                OnNetworkReady();
                // Toggling enabled runs OnDisable and then OnEnable again. This redoes the traffic
                // manager assignment, engine start and NPC visibility now that the network object
                // exists.
                enabled = false;
                enabled = true;
            });
        }
    }

    /// <summary>
    /// Only the server spawns passengers and registers the optimization handle that OnDestroy
    /// removes.
    /// </summary>
    private void OnNetworkReady()
    {
        if (networkObject.IsServer())
        {
            SpawnNPCsInVehicle();
            playerVehicle.AddNotAllowedOptimizationHandle(this);
        }
    }
    
    #endregion
    
    #region Unity Callbacks:: OnValidate

    private void OnValidate()
    {
        if (targetNodeTest)
        {
            SetTargetNode(targetNodeTest);
        }
    }
    #endregion

    /// <summary>
    /// When reuse is on, gives the vehicle back to the traffic manager. The return value is always
    /// the negation of the reuse flag.
    /// </summary>
    private bool OnPreDestory(HawkNetworkBehaviour networkBehaviour)
    {
        if (bIsVehicleReusedAfterDestroyed && UnitySingleton<TrafficManager>.Instance)
        {
            UnitySingleton<TrafficManager>.GetRawInstance().MakeAvaliable(this);    
        }

        return !bIsVehicleReusedAfterDestroyed;
    }

    #region Unity Callbacks:: OnEnableOnDisable

    /// <summary>
    /// Starts the engine, routes collisions to the road-rage check, joins the traffic manager if
    /// allowed, and shows the passengers that OnDisable hid.
    /// </summary>
    private void OnEnable()
    {
        if (playerVehicleAI != null)
        {
            playerVehicleAI.TurnOnEngine();
        }
        if (playerVehicleMovement != null)
        {
            playerVehicleMovement.AddCollisionEnterCallback(OnVehicleCollisionEnter);
        }

        if (UnitySingleton<TrafficManager>.Instance && bAssignToTrafficManager)
        {
            UnitySingleton<TrafficManager>.GetRawInstance().Assign(this);
        }

        foreach (PlayerNPCController playerNPCController in npcs)
        {
            if (playerNPCController)
            {
                VanishComponent.SetVisible(playerNPCController.gameObject, true);
            }
        }
    }

    private void OnDisable()
    {
        if (UnitySingleton<TrafficManager>.InstanceExists)
        {
            UnitySingleton<TrafficManager>.GetRawInstance().Unassign(this);
        }

        if (playerVehicleMovement != null)
        {
            playerVehicleMovement.RemoveCollisionEnterCallback(OnVehicleCollisionEnter);    
        }

        foreach (PlayerNPCController playerNPCController in npcs)
        {
            if (playerNPCController)
            {
                VanishComponent.SetVisible(playerNPCController.gameObject, false);
            }
        }
    }

    #endregion

    /// <summary>
    /// Unsubscribes itself first so that the retry runs once per load.
    /// </summary>
    private void OnPersistentContentLoaded()
    {
        UnitySingleton<PersistentContentManager>.Instance.onLoaded -= OnPersistentContentLoaded;
        SpawnNPCsInVehicle();
    }
    
    private void SpawnNPCsInVehicle()
    {
        // If network object is NULL, it means this was replaced as a vehicle when it's destroyed. 
        // Because this is now a new copy, it doesn't need to construct a new NPC's in vehicle. 
        // It already has NPC that were sat in it previously.
        if (networkObject == null || !networkObject.IsServer() || !this)
        {
            return;
        }
        
        if (npcs.Count > 0)
        {
            // Already set from the replaced Road AI, don't bother spawning more
            return;
        }
        
        // If the NPC prefab is not loaded yet, the spawn is retried from
        // PersistentContentManager's onLoaded event.
        PlayerNPCVehicle playerNPCVehicle = UnitySingleton<PersistentContentManager>.Instance.GetDefaultPlayerNPCVehiclePrefab();
        if (!playerNPCVehicle)
        {
            UnitySingleton<PersistentContentManager>.Instance.onLoaded += OnPersistentContentLoaded;
            return;
        }

        ActionEnterExitInteract actionEnter = GetComponent<ActionEnterExitInteract>();
        if (actionEnter)
        {
            PlayerSeat[] seats = actionEnter.GetSeats();
            if (seats != null && seats.Length > 0)
            {
                // The integer Random.Range excludes its maximum, so 4 seats give 1 to 3 NPCs
                // placed in seats 0 upward. A single seat gives exactly 1.
                int amountToSpawn = Random.Range(1, seats.Length);
                for (int i = 0; i < amountToSpawn; i++)
                {
                    if (seats[i])
                    {
                        // Copied into a local so that each spawn callback keeps its own seat index
                        // instead of the shared loop variable.
                        int seatIndex = i;
                        NetworkPrefab.SpawnNetworkPrefab(playerNPCVehicle.gameObject, npcNetworkBehaviour =>
                        {
                            // The spawn completes later through this callback, so the vehicle may
                            // be gone by then.
                            if (npcNetworkBehaviour != null && this && gameObject)
                            {
                                PlayerNPCVehicle npc = npcNetworkBehaviour.GetComponent<PlayerNPCVehicle>();
                                if (npc)
                                {
                                    NPCSetup(npc, true, actionEnter, seatIndex);
                                }
                                else
                                {
                                    npcNetworkBehaviour.networkObject.Destroy();
                                }    
                            }
                        });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Called after a player enters or exits. It redistributes the listed NPCs over the free seats
    /// from index 1 upward and turns any leftover NPC into a dynamic NPC. Example: 3 NPCs, 4 seats,
    /// a player in seat 2. NPC 0 goes to seat 1 and NPC 1 to seat 3, so npcsIndex ends at 2 and NPC
    /// 2 is converted and removed.
    /// </summary>
    private void ServerUpdateNPCSeats()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        
        ActionEnterExitInteract actionEnter = GetComponent<ActionEnterExitInteract>();
        if (!actionEnter)
        {
            return;
        }

        int numNPCs = npcs.Count;
        int seatCount = actionEnter.GetSeatCount();
        int npcsIndex = 0;
        
        if (seatCount != 0 && numNPCs != 0)
        {
            for (int i = 1; i < seatCount; i++)
            {
                PlayerSeat seat = actionEnter.GetSeat(i);
                if (seat != null && !seat.IsVehicleSeatOccupied())
                {
                    // A null entry still uses up a free seat and an index.
                    if (npcs[npcsIndex])
                    {
                        PlayerNPCVehicle playerNPCVehicle = npcs[npcsIndex].GetComponent<PlayerNPCVehicle>();
                        if (playerNPCVehicle)
                        {
                            playerNPCVehicle.AttachToVehicleSeat(playerVehicle, actionEnter, i, true);
                        }
                    }

                    npcsIndex++;
                    if (npcsIndex >= numNPCs)
                    {
                        return;
                    }
                }
            }    
        }
        
        // Delete any unused npc by turning them into a dynamic NPC that can then be randomly spawned
        for (int i = numNPCs-1; i >= npcsIndex; i--)
        {
            if (npcs[i])
            {
                PlayerNPCVehicle.ReplaceWithSpawnedDynamicNPC(npcs[i]);
                npcs.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Seats the NPC at seatIndex when that seat exists, optionally dresses it, and records its
    /// controller. An out-of-range index destroys the NPC's network object. If the NPC has no
    /// controller, nothing is attached or recorded.
    /// </summary>
    private void NPCSetup(PlayerNPCVehicle playerNPCVehicle, bool bRandomClothes, ActionEnterExitInteract actionEnter, int seatIndex)
    {
        if (actionEnter.GetSeatCount() > seatIndex)
        {
            PlayerSeat playerSeat = actionEnter.GetSeat(seatIndex);
            PlayerNPCController playerNPCController = playerNPCVehicle.GetPlayerNPCController();
            if (playerNPCController)
            {
                playerNPCVehicle.AttachToVehicleSeat(playerVehicle, actionEnter, seatIndex, true);
                if (bRandomClothes)
                {
                    CharacterCustomize characterCustomize = playerNPCController.gameObject.GetComponent<CharacterCustomize>();
                    if (characterCustomize)
                    {
                        // Clothing priority: the override from PlayerVehicleAINPCClothesOverride
                        // if it returns one, otherwise the random pick, and if that is null, the
                        // default NPC clothing.
                        ClothingScriptableObject clothingScriptableObject = ClothingNPCRandomManager.GetRandomClothingSO();
                        if (clothesOverride)
                        {
                            ClothingScriptableObject overrideClothing = clothesOverride.GetOverrideClothing();
                            if (overrideClothing)
                            {
                                clothingScriptableObject = overrideClothing;
                            }
                    
                        }

                        if (!clothingScriptableObject)
                        {
                            clothingScriptableObject = UnitySingleton<PersistentContentManager>.Instance.GetNPCClothing();
                        }
                        
                        characterCustomize.RndClothing(ClothingSelectionType.Top, clothingScriptableObject);
                        characterCustomize.RndClothing(ClothingSelectionType.Bottom, clothingScriptableObject);
                        characterCustomize.RndClothing(ClothingSelectionType.Hat, clothingScriptableObject);
                    }    
                }
        
                npcs.Add(playerNPCController);    
            }    
        }
        else
        {
            HawkNetworkBehaviour networkBehaviour = playerNPCVehicle.GetComponent<HawkNetworkBehaviour>();
            if (networkBehaviour)
            {
                networkBehaviour.networkObject.Destroy();
            }
        }
    }

    /// <summary>
    /// Starts the sensor check that SimulateVehicleSensors later reads with CheckSensors_Finish.
    /// </summary>
    public void StartCheckingSensors()
    {
        if(vehicleSensors)
            vehicleSensors.CheckSensors_Start();
    }

    /// <summary>
    /// Runs the waypoint logic first and the sensors second, so sensor decisions overwrite route
    /// decisions. Only then is the brake flag turned into actual input.
    /// </summary>
    public void SimulateVehicle()
    {
        float acceleration = 0f;
        float steering = 0f;
        bool bBrake = false;

        float currentSpeed = playerVehicleMovement.GetCurrentSpeed();
        
        // Move to next waypoint
        SimulateVehicleMovement(currentSpeed, ref acceleration, ref steering, ref bBrake);
        
        // Simulate sensors
        SimulateVehicleSensors(currentSpeed, ref acceleration, ref steering, ref bBrake);

        input.acceleration = acceleration;
        // Steering is clamped only here. The route term can reach ±3 and each corner sensor adds
        // ±1.
        input.steering = Mathf.Clamp(steering, -1f, 1f);

        if (bBrake)
        {
            // A brake request above speed 1 becomes full throttle against the direction of travel:
            // speed 12 gives -1 and speed -5 gives +1. Within ±1 the handbrake holds the car
            // instead.
            if (Mathf.Abs(currentSpeed) > 1f)
            {
                input.bHandbrake = false;
                input.acceleration = -Mathf.Sign(currentSpeed);
            }
            else
            {
                input.bHandbrake = true;
            }
        }
        else
        {
            input.bHandbrake = false;
        }
        
        playerVehicleMovement.SimulateVehicleInput(input);
    }

    /// <summary>
    /// Steers toward targetNode and picks throttle from the alignment with it and from how close
    /// the end of the road is. Within 6 units it brakes and moves on to the next node.
    /// </summary>
    private void SimulateVehicleMovement(float currentSpeed, ref float acceleration, ref float steering, ref bool bBrake)
    {
        Transform pivotTransform = playerVehicleAI.GetPivotTransform();
        if (pivotTransform && targetNode)
        {
            Vector3 diff = targetNode.transform.position - pivotTransform.position;
            
            // A squared distance, so 36 means 6 units and 30*30 means 30 units.
            float distance = diff.sqrMagnitude;
            diff.Normalize();

            RoadNodeBase nextTargetNode = targetNode.GetNextNode();
            // A next node counts only when CanMoveToNode allows it. Otherwise the current node is
            // treated as the end of the route.
            bool bHasNextNode = nextTargetNode && nextTargetNode.CanMoveToNode();

            // Adjust speed based on the road
            Road road = targetNode.GetParentRoad();
            Road nextTargetRoad = road;
            if (bHasNextNode)
            {
                nextTargetRoad = nextTargetNode.GetParentRoad();
            }

            // Adjust speed based on the road
            if (road)
            {
                // During road rage the road's speed limit is replaced by the default top speed.
                if (bRoadRage)
                {
                    playerVehicleMovement.SetTopSpeedMPHDefault();
                }
                else
                {
                    playerVehicleMovement.SetTopSpeedMPH(road.GetRoadSpeed());    
                }
            }
            
            // Move towards the waypoint
            if (distance >= 36f)
            {
                // A positive dot means the target lies ahead of the pivot and a negative one means
                // it lies behind.
                float forwardDot = Vector3.Dot(diff, pivotTransform.forward);
                if (forwardDot >= 0f)
                {
                    acceleration = 1f;

                    // Last reachable node: within 30 units and faster than
                    // DistanceSensorBeforeBrakeSpeedClose (30), throttle goes to -1.
                    if (!bHasNextNode)
                    {
                        // Reached end of the road, start slowing down
                        if (distance < 30f*30f)
                        {
                            if (currentSpeed > DistanceSensorBeforeBrakeSpeedClose)
                            {
                                acceleration = -1f;    
                            }
                        }
                    }
                    else if (nextTargetRoad != road)
                    {
                        // Reached end of the road, start slowing down
                        if (distance < 30f*30f && currentSpeed > 20f)
                        {
                            acceleration = -1f;
                        }
                    }
                }
                else
                {
                    // Driving away from the waypoint
                    if (distance > 4f)
                    {
                        acceleration = 1f;
                    }
                    else
                    {
                        // Close to waypoint
                        acceleration = -1f;
                    }
                }

                // Handle Steering
                Vector3 localPoint = pivotTransform.InverseTransformPoint(targetNode.transform.position);
                // Lateral offset over distance is the sine of the angle to the target, times 3. A
                // target 45 degrees to the right gives about 2.1, which is later clamped to 1.
                steering = localPoint.x / localPoint.magnitude * 3f;

                // |steering| ≥ 0.5 means the target is about 10 degrees or more off the nose. At
                // speed 15 or more, the throttle is cut to tighten the turn.
                if (forwardDot >= 0f && currentSpeed >= 15f && Mathf.Abs(steering) >= 0.5f)
                {
                    // Hard turn, release throttle to turn faster
                    acceleration = -1f;
                }
            }
            else
            {
                // Brake and go to next waypoint
                bBrake = true;

                // Without a next node the target stays put, so the car keeps braking at the last
                // node.
                if (bHasNextNode)
                {
                    SetTargetNode(nextTargetNode);   
                }
            }
        }
    }

    /// <summary>
    /// Server-side handover to the replacement vehicle. It adds a new AI that is marked not
    /// reusable, reseats each NPC at its current seat index without new clothes, and aims the new
    /// AI at the closest road node. On an active object AddComponent runs Awake at once, so the new
    /// instance already has its components cached.
    /// </summary>
    private void OnServerDestructableVehicleReplaced(PlayerVehicleDestructable destructable, HawkNetworkBehaviour newVehicle)
    {
        PlayerVehicleRoadAI playerVehicleRoadAI = newVehicle.gameObject.AddComponent<PlayerVehicleRoadAI>();
        if (playerVehicleRoadAI)
        {
            playerVehicleRoadAI.bIsVehicleReusedAfterDestroyed = false;
            ActionEnterExitInteract thisActionEnterExitInteract = GetComponent<ActionEnterExitInteract>();
            ActionEnterExitInteract newVehicleActionEnterExitInteract = playerVehicleRoadAI.GetComponent<ActionEnterExitInteract>();
            if (newVehicleActionEnterExitInteract && thisActionEnterExitInteract)
            {
                for (int i = 0; i < npcs.Count; i++)
                {
                    // The new AI now lists these NPCs, so its own SpawnNPCsInVehicle returns early
                    // instead of spawning more.
                    int seatIndex = thisActionEnterExitInteract.GetSeatIndex(npcs[i].GetComponent<PlayerNPCVehicle>().GetActiveSeat());
                    playerVehicleRoadAI.NPCSetup(npcs[i].GetComponent<PlayerNPCVehicle>(), false, newVehicleActionEnterExitInteract, seatIndex);
                }

                // A player is driving, keep the new vehicle out of the traffic manager
                if (thisActionEnterExitInteract.GetDriverController() || newVehicleActionEnterExitInteract.GetDriverController())
                {
                    // Set before Unassign so that the new instance neither reassigns itself in
                    // OnEnable nor marks itself unavailable in OnDestroy.
                    playerVehicleRoadAI.bAssignToTrafficManager = false;
                    UnitySingleton<TrafficManager>.Instance.Unassign(playerVehicleRoadAI);
                    
                    PlayerVehicleRoadMovement playerVehicleMovement = playerVehicleRoadAI.GetComponent<PlayerVehicleRoadMovement>();
                    if (playerVehicleMovement)
                    {
                        playerVehicleMovement.Reset();
                    }
                }

                // Need to clear NPC's so they won't get destroyed as a dynamic npc when the ai is destroyed
                npcs.Clear();
            }
            
            // Look for closest node
            RoadNodeBase roadNodeBase = UnitySingleton<TrafficManager>.Instance.GetClosestNode(playerVehicleRoadAI.transform.position);
            if (roadNodeBase)
            {
                playerVehicleRoadAI.SetTargetNode(roadNodeBase);
            }
        }
    }
    
    /// <summary>
    /// Reads the finished sensor pass and adjusts the route's throttle, steering and brake. The
    /// checks run in this order: corner nudges, braking behind road vehicles, backing away from
    /// other obstacles, and last, copying a reversing vehicle ahead.
    /// </summary>
    private void SimulateVehicleSensors(float currentSpeed, ref float acceleration, ref float steering, ref bool bBrake)
    {
        if (vehicleSensors)
        {
            vehicleSensors.CheckSensors_Finish(out bHasSomethingFront, out bHasSomethingFrontLeftCorner, out bHasSomethingFrontRightCorner, out closestDistance, out hitObject, out hitPoint);

            if (hitObject)
            {
                frontVehicleMovement = hitObject.GetComponentElseParent<PlayerVehicleRoadMovement>();
            }
            else
            {
                frontVehicleMovement = null;
            }

            // Each corner sensor adds one unit of steering away from its side. If both corners
            // hit, the two cancel out.
            if (bHasSomethingFrontLeftCorner)
            {
                // Obstacle to the left front corner, steer to the right
                steering += 1f;
            }

            if (bHasSomethingFrontRightCorner)
            {
                // Obstacle to the right front corner, steer to the left
                steering -= 1f;
            }

            // This will be false for the guard sensors
            bool bHasFrontVehicle = frontVehicleMovement && frontVehicleMovement.GetPlayerVehicleRoad() && frontVehicleMovement.GetPlayerVehicleRoad().IsEngineOn();
            
            // Infront sensor will hit things in front of it regardless if they're a road vehicle or something else 
            if (bHasSomethingFront)
            {
                
                if (bHasFrontVehicle) // This means it hit a road vehicle ai
                {
                    // Road rage AI always ignore the brake
                    if (!bRoadRage)
                    {
                        // Example: 8 units behind a running road vehicle at speed 35 brakes, at
                        // speed 25 it does not, and 15 units behind at speed 55 brakes.
                        if (closestDistance <= DistanceSensorBeforeBrakeFullBrake)
                        {
                            //Close to the front obstacle, do not throttle and brake forcefully regardless of speed
                            acceleration = 0f;
                            bBrake = true;
                        }
                        else if (closestDistance < DistanceSensorBeforeBrakeClose && currentSpeed >= 30f)
                        {
                            acceleration = 0f;
                            bBrake = true;
                        }
                        else if (closestDistance < DistanceSensorBeforeBrakeFar && currentSpeed >= 50f)
                        {
                            acceleration = 0f;
                            bBrake = true;
                        }
                    }
                }
                else // Not a road vehicle that's in front of it
                {
                    // This is either a non-road traffic vehicle, object, environment etc
                    
                    if (closestDistance < 2f)
                    {
                        // Example: an obstacle at 1.5 units at t=0 sets the flag, and the car
                        // reverses with mirrored steering while the obstacle stays within 10
                        // units. At t=2.5 the flag clears, and it cannot be set again until t=5.
                        if (Time.time - timeSinceTooClose >= 2.5f)
                        {
                            bTooCloseToObject = true;
                            timeSinceTooClose = Time.time;
                        }
                    }

                    if (bTooCloseToObject && closestDistance < 10f) // 10m
                    {
                        acceleration = -1f;
                        steering = -steering;

                        if (Time.time - timeSinceTooClose >= 2.5f)
                        {
                            timeSinceTooClose = Time.time;
                            bTooCloseToObject = false;
                        }
                    }
                    else
                    {
                        bTooCloseToObject = false;
                    }
                }
            }

            // Runs after all other checks and resets the brake, so it applies even during road
            // rage.
            if (bHasFrontVehicle && closestDistance < DistanceUntillReverseLikeFrontVehicle && frontVehicleMovement.IsReversing())
            {
                bBrake = false;
                acceleration = -1f;
                steering = -steering;
            }
        }
    }

    /// <summary>
    /// Restarts the chase against the given vehicle. Any running chase coroutine is stopped first
    /// so that only one controls the horn and the target.
    /// </summary>
    private void StartRoadRage(PlayerVehicle playerVehicle)
    {
        timeSinceRoadRage = Time.time;
        roadRageVehicle = playerVehicle;
        input.bHorn = false;
        
        if (roadRageCoroutine != null)
        {
            StopCoroutine(roadRageCoroutine);
            roadRageCoroutine = null;
        }

        roadRageCoroutine = StartCoroutine(StartRoadRageEnumerator(playerVehicle));
        bRoadRage = true;
    }

    /// <summary>
    /// Ends the chase, sends the car back to the nearest road node through the traffic manager, and
    /// silences the horn if it is sounding.
    /// </summary>
    private void StopRoadRage()
    {
        if (roadRageCoroutine != null)
        {
            StopCoroutine(roadRageCoroutine);
            roadRageCoroutine = null;
        }

        roadRageVehicle = null;
        bRoadRage = false;

        if (UnitySingleton<TrafficManager>.Instance)
        {
            RoadNodeBase roadNodeBase = UnitySingleton<TrafficManager>.Instance.GetClosestNode(transform.position);
            if (roadNodeBase)
            {
                SetTargetNode(roadNodeBase);
            }
        }
        
        if (playerVehicleAI.IsHornOn())
        {
            input.bHorn = false;
            PlayerVehicleRoad playerVehicleRoad = playerVehicleAI as PlayerVehicleRoad;
            if (playerVehicleRoad)
            {
                playerVehicleRoad.Horn(false);
            }
        }
    }

    /// <summary>
    /// For 20 to 45 seconds it targets a RoadNode placed on the other vehicle, so the normal
    /// waypoint steering chases it. That node usually has no next node, so the car brakes on
    /// reaching it.
    /// </summary>
    private IEnumerator StartRoadRageEnumerator(PlayerVehicle playerVehicle)
    {
        float timeTillDone = Random.Range(RoadRageLastTimeMin, RoadRageLastTimeMax);
        float time = Time.time;
        RoadNode roadNode = playerVehicle.gameObject.GetOrAddComponent<RoadNode>();
        if (roadNode)
        {
            SetTargetNode(roadNode);    
        }

        // Beeeep
        float lastHornTime = 0f;
        float hornInterval = 0f;
        input.bHorn = true;
        while (Time.time - time < timeTillDone)
        {
            yield return null;

            // Unless the vehicle uses a toggle horn, bHorn flips at random 0.2 to 1 second
            // intervals. Because both timers start at 0, the first flip happens on the first frame
            // after the yield.
            if (!playerVehicleAI.IsHornToggle())
            {
                if (Time.time - lastHornTime >= hornInterval)
                {
                    lastHornTime = Time.time;
                    hornInterval = Random.Range(0.2f, 1f);
                    input.bHorn = !input.bHorn;
                }
            }
        }
        
        input.bHorn = false;
        
        StopRoadRage();
    }

    /// <summary>
    /// Reseats the NPCs around the new player and cancels any pending despawn.
    /// </summary>
    private void OnPlayerEntered(PlayerController controller)
    {
        ServerUpdateNPCSeats();

        if (destroyCoroutine != null)
        {
            StopCoroutine(destroyCoroutine);
            destroyCoroutine = null;
        }
    }

    private void OnPlayerExited(PlayerController controller)
    {
        ServerUpdateNPCSeats();
        
        if (destroyCoroutine != null)
        {
            StopCoroutine(destroyCoroutine);
            destroyCoroutine = null;
        }
        
        // Once no controllers remain, the vehicle is removed after 20 seconds instead of reverting
        // to normal traffic.
        if (actionEnter && actionEnter.GetControllersInVehicleCount() == 0)
        {
            // This vehicle is left able, despawn it, do not replace it with the regular dynamic npc that just moves forward
            destroyCoroutine = StartCoroutine(DestroyWhenThereIsNoPlayersInsideIt());            
        }
    }
    
    /// <summary>
    /// Any change of driver takes the vehicle out of AI traffic. Its scene follows chunk changes,
    /// its movement state is reset, and it leaves the traffic manager.
    /// </summary>
    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // Player is possessing this vehicle (whether to drive it or enter into it as a passenger)
        // Reset it so that it would move towards the right direction
        worldDynamicObject.SetMoveSceneOnChunkChanged(true);
        playerVehicleMovement.Reset();

        if (UnitySingleton<TrafficManager>.InstanceExists)
        {
            UnitySingleton<TrafficManager>.GetRawInstance().Unassign(this);
        }
    }

    /// <summary>
    /// After 20 seconds it vanishes every passenger and removes this component, not the GameObject.
    /// The list is cleared afterward so that the server OnDestroy does not also destroy those NPCs.
    /// </summary>
    private IEnumerator DestroyWhenThereIsNoPlayersInsideIt()
    {
        yield return new WaitForSeconds(20f);

        foreach (PlayerNPCController playerNPCController in npcs)
        {
            if (playerNPCController)
            {
                VanishComponent.VanishAndDestroy(playerNPCController.gameObject);
            }
        }
        
        if (UnitySingleton<TrafficManager>.InstanceExists)
        {
            UnitySingleton<TrafficManager>.Instance.Unassign(this);
        }
        
        Destroy(this);
        npcs.Clear();
    }

    /// <summary>
    /// Road-rage trigger with a 2 second cooldown. Hitting the chased vehicle ends the chase, and
    /// hitting another player-driven vehicle starts one with RoadRageChance percent probability.
    /// </summary>
    private void OnVehicleCollisionEnter(Collision collision)
    {
        PlayerVehicle collidedVehicle = collision.gameObject.GetComponentInParent<PlayerVehicle>();
        if (collidedVehicle)
        {
            if (collidedVehicle == roadRageVehicle)
            {
                if (Time.time - timeSinceRoadRage >= 2f)
                {
                    timeSinceRoadRage = Time.time;
                    StopRoadRage();
                }
            }
            else
            {
                if (Time.time - timeSinceRoadRage >= 2f)
                {
                    if (collidedVehicle.GetDriverPlayerController())
                    {
                        if (Random.value < RoadRageChance / 100f)
                        {
                            timeSinceRoadRage = Time.time;
                            StartRoadRage(collidedVehicle);
                        }
                    }   
                }
            }

        }
    }

    #region Public:: Getters

    public PlayerVehicle GetPlayerVehicle()
    {
        return playerVehicle;
    }

    #endregion
    
    #region Public:: Setters

    /// <summary>
    /// Caches the node after the new target, or null when the target is null.
    /// </summary>
    public void SetTargetNode(RoadNodeBase targetNode)
    {
        this.targetNode = targetNode;
        
        if (targetNode)
        {
            nextNode = targetNode.GetNextNode();
        }
        else
        {
            nextNode = null;
        }
    }

    #endregion

    #region Unity Callbacks OnDrawGizmos

    /// <summary>
    /// Editor line from the pivot to the current target node.
    /// </summary>
    private void OnDrawGizmos()
    {
        if (targetNode)
        {
            Gizmos.color = Color.magenta;
            Gizmos.DrawLine(playerVehicleAI.GetPivotTransform().position, targetNode.transform.position);
        }
    }

    #endregion
}
