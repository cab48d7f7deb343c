using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// An train which drives along a track, can be connected to other trains
/// </summary>
public class PlayerTrainMovement : PlayerVehicleLandMovement
{
    // Events

    public Action<float> onCurrentSpeedUpdated = null;

    /// <summary>
    /// Seconds between speed broadcasts from the server, so clients get about ten updates a second
    /// rather than one per frame.
    /// </summary>
    private const float UpdateVehicleInfoInterval = 0.1f;

    /// <summary>
    /// Degrees of axle spin per unit of speed per second. At speed 20 the wheels turn 200 degrees a
    /// second.
    /// </summary>
    private const float AxlesSpeedMul = 10f;

    [SerializeField]
    private float movementSpeed = 20;

    /// <summary>
    /// Added to the speed once per fixed step for each unit of input acceleration. At full input
    /// and 0.1 it takes 200 fixed steps to go from 0 to a top speed of 20.
    /// </summary>
    [SerializeField]
    private float acclerationSpeed = 0.1f;

    // RPCs IDs

    private byte RPC_CLIENT_VEHICLE_INFO_UPDATE = 0;

    // Train Configuration

    [SerializeField]
    private Transform[] wheelAxles = null;

    /// <summary>
    /// Carts in order behind the engine. Index 0 is coupled to the engine and each later cart to
    /// the one before it.
    /// </summary>
    [SerializeField]
    private List<PlayerTrainCart> trainCarts = null;

    [SerializeField]
    private TrainTrackNode overrideStartNode = null;

    // Components

    private PlayerTrain playerTrain = null;

    private PlayerTrainInput playerTrainInput = null;

    private PlayerTrainConnector trainConnector = null;

    // Current State

    private float currentSpeed = 0;

    private float previousSpeed = 0;

    // Networking

    private TrainVehicleUpdate vehicleInfoUpdate = new TrainVehicleUpdate();

    /// <summary>
    /// Time.time of the last speed broadcast, used to throttle sends to UpdateVehicleInfoInterval.
    /// </summary>
    private float time = 0;

    private OnThreadSerialized sendVehicleInfoUpdate = null;

    private OnThreadDeserialized deserializeVehicleUpdateCallback = null;

    /// <summary>
    /// Index 0 is always the engine and the carts follow in trainCarts order. Rebuilt on every
    /// InitalizeTrain call.
    /// </summary>
    private List<TrainPart> trainParts = new List<TrainPart>();

    /// <summary>
    /// Engine axles first, then the axles of each cart. Rebuilt together with trainParts.
    /// </summary>
    private List<Transform> wheels = new List<Transform>();

    protected override void Awake()
    {
        base.Awake();

        playerTrain = GetComponent<PlayerTrain>();

        playerTrainInput = GetComponent<PlayerTrainInput>();

        trainConnector = GetComponent<PlayerTrainConnector>();

        // Movement comes only from MovePosition and MoveRotation along the track, so physics
        // forces must not push the body.
        if (rigidbody)
        {
            // We don't do proper physics
            rigidbody.isKinematic = true;
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_VEHICLE_INFO_UPDATE = networkObject.RegisterRPC(ClientVehicleInfoUpdate);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Cached as delegates once here, so the periodic send and receive do not create a new
        // delegate each time.
        sendVehicleInfoUpdate = ThreadSendVehicleInfoUpdate;

        deserializeVehicleUpdateCallback = DeserializeVehicleInfoUpdate;
    }

    protected override void Start()
    {
        base.Start();

        InitalizeTrain();
    }

    // Initalize

    /// <summary>
    /// When the train might have new carts
    /// </summary>
    private void InitalizeTrain()
    {
        if (!trainConnector)
        {
            return;
        }

        // Currenty train tracks node
        TrainTrackNode currentNode = null;

        // Find a train track
        if (trainParts.Count > 0)
        {
            // On a rebuild the engine keeps the node it is already on, so adding or removing a
            // cart does not move it back to a start node.
            currentNode = trainParts[0].currentNode;
        }

        // If there is no current track node, search for one
        if (!currentNode)
        {
            if (overrideStartNode)
            {
                currentNode = overrideStartNode;
            }
            else
            {
                // Used only when there is no previous part and no override. A null result leaves
                // the engine where it is.
                currentNode = FindClosestTrainNode(rigidbody);
            }
        }

        // Found a train track, move to that position
        if (currentNode)
        {
            currentNode.PlaceRigidbodyOnNode(rigidbody);
        }

        // Both lists are rebuilt from scratch, so carts removed from trainCarts also disappear
        // from the simulation.
        trainParts.Clear();
        wheels.Clear();

        wheels.AddRange(wheelAxles);

        TrainPart mainTrain = new TrainPart(trainConnector, rigidbody, currentNode);
        trainParts.Add(mainTrain);

        PlayerTrainConnector previousConnector = trainConnector;

        // Null entries in trainCarts are skipped, so they add no part, wheels or coupling.
        foreach (PlayerTrainCart trailer in trainCarts)
        {
            if (!trailer)
            {
                continue;
            }

            wheels.AddRange(trailer.GetWheelAxles());

            TrainTrackNode currentTrailerNode = FindClosestTrainNode(trailer.GetRigidbody());

            // Default if a current node was not found to the previous current node
            if (!currentTrailerNode)
            {
                // A cart that is not near any track falls back to the engine's node, so it still
                // has a node and gets simulated.
                currentTrailerNode = currentNode;
            }

            // Found a train track, move to that position
            if (currentTrailerNode)
            {
                currentTrailerNode.PlaceRigidbodyOnNode(trailer.GetRigidbody());
            }

            // Couples this cart behind the previous part's connector, which is the engine for the
            // first cart.
            trailer.ConnectBehindConnector(previousConnector);

            previousConnector = trailer.GetTrainConnector();

            trainParts.Add(new TrainPart(trailer.GetTrainConnector(), trailer.GetRigidbody(), currentTrailerNode));
        }
    }

    public void AddCart(PlayerTrainCart trainCart)
    {
        trainCarts.Add(trainCart);

        InitalizeTrain();
    }

    public void RemoveCart(PlayerTrainCart trainCart)
    {
        trainCarts.Remove(trainCart);

        InitalizeTrain();
    }

    protected override void FixedUpdate_Special()
    {
        base.FixedUpdate_Special();

        // Nothing is simulated before the network object exists, because the server check below
        // needs it.
        if (networkObject == null)
        {
            return;
        }

        // Handle moving on the server
        // Clients mirror whatever the server reported
        if (networkObject.IsServer())
        {
            // There's a driver on this train, have it drive
            if (playerTrain != null && playerTrain.GetDriverPlayerController() != null && playerTrainInput != null)
            {
                // Input moves only the speed. The actual position change for the engine and every
                // cart happens in SimulateTrailers.
                SimulateInput(playerTrainInput.GetLatestInput());
            }

            // All travelers should continue down the path
            SimulateTrailers();
        }
    }

    protected override void Update_Special()
    {
        base.Update_Special();

        SimulateWheels();

        // Every peer spins its wheels from currentSpeed, but only the server sends that speed out.
        if (networkObject != null && networkObject.IsServer())
        {
            UpdateVehicleInfo();
        }
    }

    private void UpdateVehicleInfo()
    {
        if (Time.time - time >= UpdateVehicleInfoInterval)
        {
            time = Time.time;
            
            ServerSendVehicleInfo();
        }
    }

    #region Simulation

    // Input

    public void SimulateInput(TrainInput input)
    {
        // Horn
        if (playerTrain)
        {
            playerTrain.Horn(input.bHorn);
        }

         // Movement
        SimulateMovement(input);
    }

    /// <summary>
    /// Speed goes up or down by input times acclerationSpeed, then is held within plus or minus
    /// movementSpeed. Negative values mean reversing.
    /// </summary>
    public void SimulateMovement(TrainInput input)
    {
        // Move forwards based on the acceleration
        currentSpeed += input.acceleration * acclerationSpeed;

        // Clamp based on the movement speed
        currentSpeed = Mathf.Clamp(currentSpeed, -movementSpeed, movementSpeed);

        // The event fires only on a real change, so holding against the speed limit does not raise
        // it every step.
        if (!Mathf.Approximately(previousSpeed, currentSpeed))
        {
            previousSpeed = currentSpeed;

            onCurrentSpeedUpdated?.Invoke(currentSpeed);
        }
    }

    /// <summary>
    /// Moves the parts from front to back. Once one part cannot move (no node or end of track) the
    /// parts behind it are skipped for that step.
    /// </summary>
    private void SimulateTrailers()
    {
        bool bMove = true;

        PlayerTrainConnector lastConnector = null;

        for(int index = 0; index < trainParts.Count; index++)
        {
            if(!bMove)
            {
                continue;
            }

            // previousConnector is passed by ref, so after each call it holds the connector of the
            // part that just moved.
            bMove = SimulatePartMovement(trainParts[index], ref lastConnector);
        }
    }

    /// <summary>
    /// Moves a train part along the track towards its next node
    /// </summary>
    /// <param name="part"></param>
    /// <param name="previousConnector"></param>
    private bool SimulatePartMovement(TrainPart part, ref PlayerTrainConnector previousConnector)
    {
        if (part == null || part.rigidbody == null || part.currentNode == null)
        {
            return false;
        }

        Rigidbody rigidbody = part.rigidbody;

        TrainTrackNode nextNode = part.currentNode.GetNextNode();
        TrainTrackNode previousNode = part.currentNode.GetPreviousNode();

        TrainTrackNode currentNode = part.currentNode;

        // Which node are we going to go towards?
        TrainTrackNode targetTrackNode = (currentSpeed >= 0 ? nextNode : previousNode);

        // Do we have a target node to move towards?
        if (targetTrackNode != null && currentNode != null)
        {
            Vector3 trackPosition = part.currentTrackPosition;

            // Connector that was connected before, this will be our new connector
            PlayerTrainConnector oldPartConnector = part.connector;
            
            Vector3 trackPositionCurrentNode = currentNode.GetPosition();
            Vector3 trackPositionTo = targetTrackNode.GetPosition();
            Vector3 directionTrackTo = (trackPositionTo - trackPositionCurrentNode).normalized;
            Vector3 directionTrain = (targetTrackNode.GetPosition() - trackPosition).normalized;
            
            // Position close enough to move to the next node
            if (targetTrackNode.IsApproximatelyThere(trackPosition) || Vector3.Dot(directionTrackTo, (directionTrain)) < 0.9f)
            {
                // The node is advanced first, so the recursive call below aims at the node after
                // this one.
                part.currentNode = targetTrackNode;

                targetTrackNode.OnTrainPartReachedNode(playerTrain, part);

                // Only simulate this part again if we reach a new node, since currentNode would change
                SimulatePartMovement(part, ref previousConnector);

                previousConnector = oldPartConnector;

                return true;
            }
            // Lerp to the next node
            else
            {
                // Distance covered this fixed step. Speed 20 at a 0.02 s step gives 0.4 units.
                float distance = (Time.fixedDeltaTime * Mathf.Abs(currentSpeed));
                // Progress is taken from the position before this step's move, so the rotation
                // trails the position by one step.
                float trackProgress = HawkMathUtils.InverseLerp(trackPositionCurrentNode, trackPositionTo, part.currentTrackPosition);

                part.currentTrackPosition += (directionTrain * distance);

                // The part's rotation is blended between the two node rotations according to how
                // far along the segment it is.
                Quaternion lookRotation = Quaternion.Slerp(currentNode.GetRotation(), targetTrackNode.GetRotation(), trackProgress);

                trackPosition = part.currentTrackPosition;

                rigidbody.MoveRotation(lookRotation);
                rigidbody.MovePosition(trackPosition);

                previousConnector = oldPartConnector;

                return true;
            }
        }

        return false;
    }

    private void SimulateWheels()
    {
        if (wheelAxles == null)
        {
            return;
        }

        // Uses the render frame delta because this runs in Update. Negative speed spins the wheels
        // backwards.
        Quaternion wheelAxlesRotation = Quaternion.AngleAxis(currentSpeed * Time.deltaTime * AxlesSpeedMul, Vector3.right);

        for (int index = 0, count = wheels.Count; index < count; index++)
        {
            wheels[index].rotation *= wheelAxlesRotation;
        }
    }

    private TrainTrackNode FindClosestTrainNode(Rigidbody rigidbody)
    {
        if (rigidbody == null) 
        {
            return null;
        }
        
        // Only colliders within 5 units are searched. The first hit that has a track piece with a
        // node wins, so which node is picked depends on the order of the overlap results, not on
        // distance.
        Collider[] colliders = Physics.OverlapSphere(rigidbody.position, 5.0f);
        
        TrainTrackNode node = null;

        Array.Find(colliders, x =>
        {
            TrainTrackPiece piece = x.transform.GetComponentInParent<TrainTrackPiece>();

            if (piece != null)
            {
                // Takes the first node under the whole track piece, not the node nearest the
                // rigidbody.
                node = piece.GetComponentInChildren<TrainTrackNode>();

                if (node != null)
                {
                    return true;
                }
            }

            return false;
        });

        return node;
    }

    #endregion

    #region Optimization

    /// <summary>
    /// Trains always report false here, so in the base class an optimize request only takes effect
    /// as the very first optimize call.
    /// </summary>
    public override bool OnCheckIsOptimizedUpdated(bool bIsOptimized)
    {
        return false;
    }

    #endregion

    // Queries

    /// <summary>
    /// Gets the node that the front of the train is traveling towards
    /// </summary>
    /// <returns></returns>
    public TrainTrackNode GetFrontTravelingTrainTrackNode()
    {
        if (trainParts.Count > 0)
        {
            TrainPart part = trainParts[0];

            if (part != null && part.currentNode != null)
            {
                TrainTrackNode nextNode = part.currentNode.GetNextNode();
                TrainTrackNode previousNode = part.currentNode.GetPreviousNode();

                return currentSpeed >= 0 ? nextNode : previousNode;
            }
        }

        return null;
    }

    /// <summary>
    /// Gets the station node that the front of the train is traveling towards
    /// </summary>
    /// <returns></returns>
    public TrainTrackStationNode GetFrontTravelingTowardsTrackStationNode()
{
        if (trainParts.Count > 0)
        {
            TrainPart part = trainParts[0];

            if (part != null && part.currentNode != null)
            {
                TrainTrackStationNode nextNode = part.currentNode.GetNextStationNode();
                TrainTrackStationNode previousNode = part.currentNode.GetPreviousStationNode();

                return currentSpeed >= 0 ? nextNode : previousNode;
            }
        }

        return null;
    }

    public float GetCurrentSpeed()
    {
        return currentSpeed;
    }

    public List<PlayerTrainCart> GetTrainCarts()
    {
        return trainCarts;
    }

    public void SetOverrideStartNode(TrainTrackNode overrideStartNode)
    {
        this.overrideStartNode = overrideStartNode;
    }

    #region Networking

    private void ServerSendVehicleInfo()
    {
        // Only the server replicates
        if (!networkObject.IsServer())
        {
            return;
        }

        // Sent as a fraction of top speed. Speed 10 with a top speed of 20 goes out as 0.5.
        float speedInputRatio = (currentSpeed / movementSpeed);

        vehicleInfoUpdate.currentSpeedInput = speedInputRatio;

        // No clients, no need to network
        if (networkObject.GetNetworkManager().HasPlayersConnected())
        {
            vehicleInfoUpdate.SerializeThread(sendVehicleInfoUpdate);
        }
    }

    // Server (RPC) -> Non-Owner Clients
    private void ThreadSendVehicleInfoUpdate(ArraySegment<byte> x)
    {
        // Unreliable, because a lost speed update is replaced by the next one 0.1 s later.
        networkObject.SendRPCUnreliable(RPC_CLIENT_VEHICLE_INFO_UPDATE, RPCRecievers.Others, x);
    }

    private void ClientVehicleInfoUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        reader.ReadBytesAndSize().DeserializeThread(vehicleInfoUpdate, deserializeVehicleUpdateCallback);
    }
    
    /// <summary>
    /// All clients recieve this
    /// </summary>
    /// <param name="x"></param>
    private void DeserializeVehicleInfoUpdate(IHawkMessage x)
    {
        vehicleInfoUpdate = (TrainVehicleUpdate)x;

        // Unpack speed ratio
        currentSpeed = vehicleInfoUpdate.currentSpeedInput * movementSpeed;

        onCurrentSpeedUpdated?.Invoke(currentSpeed);
    }

    #endregion
}
