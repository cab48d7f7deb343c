using UnityEngine;

/// <summary>
/// Connector that allows for interactable connections to vehicles.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(SphereCollider))]
public class PlayerVehicleTrailerConnectorPart : MonoBehaviour
{
    PlayerVehicleTrailerConnector connectedTrailer;
    ConfigurableJoint connectedJoint;

    /// <summary>
    /// Event called when a trailer is connected to.<para/>
    /// connectedParent: Holds the base parent vehicle of all connected vehicles.<para/>
    /// connectedTrailer: Holds the new connected parent vehicle we want to attach our new trailer vehicle to.<para/>
    /// connectedLayer: Holds the amount of vehicles connected already.
    /// </summary>
    public TrailerConnectorDelegate onConnected;
    /// <summary>
    /// Event called when a trailer is disconnected from.<para/>
    /// connectedParent: Holds the base parent vehicle of all connected vehicles.<para/>
    /// connectedTrailer: Holds the new connected parent vehicle we want to attach our new trailer vehicle to.<para/>
    /// connectedLayer: Holds the amount of vehicles connected already.
    /// </summary>
    public TrailerConnectorDelegate onDisconnected;
    /// <summary>
    /// connectedLayer is 1 when towed by a vehicle without trailer control, otherwise the towing
    /// trailer's layer plus one.
    /// </summary>
    public delegate void TrailerConnectorDelegate(PlayerVehicle connectedParent, PlayerVehicleTrailerConnector connectedTrailer, int connectedLayer);

    /// <summary>
    /// Connect to trailer specified.
    /// </summary>
    /// <param name="connectorTrailer">Trailer to attach to.</param>
    /// <returns>True if successfully connected.</returns>
    public bool Connect(PlayerVehicleTrailerConnector connectorTrailer)
    {
        if (!connectorTrailer)
        {
            return false;
        }

        // If already connected, don't try.
        if (IsConnected())
        {
            return false;
        }

        // An original world object can't connect, it has to be replaced first.
        WorldDynamicObject worldDynamicObject = gameObject.GetComponentElseParent<WorldDynamicObject>();
        // Original world objects refuse to connect. If the towing road vehicle has a driver, the
        // object is forced to replace itself so a later contact can connect. Either way this call
        // returns false.
        if (worldDynamicObject && worldDynamicObject.IsOrignalObject())
        {
            // Check if the detaching trailer loaded its vehicle original,
            // if so and it was controlled, swap the original with the spawned object.
            PlayerVehicleRoad vehicleReplacement = connectorTrailer.GetComponentInParent<PlayerVehicleRoad>();
            if (vehicleReplacement)
            {
                if (vehicleReplacement.GetDriverPlayerController())
                {
                    worldDynamicObject.ForceReplacement();
                }
            }

            return false;
        }

        // Connect through joint.
        PlayerVehicleMovement vehicleLink = GetComponentInParent<PlayerVehicleMovement>();
        PlayerVehicleMovement vehicleTarget = connectorTrailer.GetComponentInParent<PlayerVehicleMovement>();

        if (vehicleLink && vehicleTarget)
        {
            Rigidbody body = vehicleLink.GetRigidbody();
            Rigidbody other = vehicleTarget.GetRigidbody();

            if (body && other)
            {
                // Create a child fixed joint for the linked vehicle's body.
                if (!gameObject.GetComponent<Rigidbody>())
                {
                    gameObject.AddComponent<Rigidbody>();

                    FixedJoint fixedJoint = gameObject.AddComponent<FixedJoint>();
                    if (fixedJoint)
                    {
                        fixedJoint.connectedBody = body;
                    }
                }

                if (vehicleLink)
                {
                    connectedJoint = gameObject.AddComponent<ConfigurableJoint>();
                    connectedJoint.connectedBody = other;
                    // Linear axes are locked and angular axes stay free, so the trailer pivots
                    // about the hitch but cannot pull apart.
                    connectedJoint.xMotion = ConfigurableJointMotion.Locked;
                    connectedJoint.yMotion = ConfigurableJointMotion.Locked;
                    connectedJoint.zMotion = ConfigurableJointMotion.Locked;

                    // Leave rotations free so trailer can roll over objects.
                    connectedJoint.rotationDriveMode = RotationDriveMode.Slerp;
                }
            }

            connectedTrailer = connectorTrailer;

            OnConnected(connectedTrailer);
        }

        return true;
    }

    void OnConnected(PlayerVehicleTrailerConnector connectedTrailer)
    {
        if (!connectedTrailer)
        {
            return;
        }

        PlayerVehicle playerVehicle = connectedTrailer.GetComponentInParent<PlayerVehicle>();
        if (playerVehicle)
        {
            PlayerVehicle connectedParent = null;
            // Example: a truck with no trailer control tows trailer A, so A is layer 1. When A
            // tows B, B gets A's layer 1 plus 1, which is 2.
            int connectedLayer = 1;

            PlayerVehicleTrailerControl trailerControl = playerVehicle.GetComponent<PlayerVehicleTrailerControl>();
            if (trailerControl)
            {
                connectedParent = trailerControl.GetParentVehicle();
                connectedLayer = trailerControl.GetConnectedLayer() + 1;
            }
            else
            {
                connectedParent = playerVehicle;
            }

            onConnected?.Invoke(connectedParent, connectedTrailer, connectedLayer);
        }
    }

    /// <summary>
    /// Try to disconnect from the trailer if connected.
    /// </summary>
    public void Disconnect()
    {
        if (!IsConnected())
        {
            return;
        }

        // Parent and layer are worked out the same way as in OnConnected, so disconnect listeners
        // get the values they got on connect.
        PlayerVehicle playerVehicle = connectedTrailer.GetComponentInParent<PlayerVehicle>();
        if (playerVehicle)
        {
            PlayerVehicle connectedParent = null;
            int connectedLayer = 1;

            PlayerVehicleTrailerControl trailerControl = playerVehicle.GetComponent<PlayerVehicleTrailerControl>();
            if (trailerControl)
            {
                connectedParent = trailerControl.GetParentVehicle();
                connectedLayer = trailerControl.GetConnectedLayer() + 1;
            }
            else
            {
                connectedParent = playerVehicle;
            }

            // Disconnect from vehicle physically.
            connectedTrailer.UnattachTrailer();

            onDisconnected?.Invoke(connectedParent, connectedTrailer, connectedLayer);

            connectedTrailer = null;

            // Only the hitch joint is removed. The part's body and fixed joint stay for the next
            // connection.
            Destroy(connectedJoint);
        }
    }

    public PlayerVehicle GetPlayerVehicle()
    {
        return GetComponentInParent<PlayerVehicle>();
    }

    public bool IsConnected()
    {
        // Unity's object conversion is false both for null and for a destroyed connector.
        return connectedTrailer;
    }
}
