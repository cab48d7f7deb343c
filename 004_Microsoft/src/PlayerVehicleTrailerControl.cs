/*
 * Trailer-side controller that turns the hitch events of a child connector part into networked
 * state: a connected layer plus the player driving the chain. On the server, connects, disconnects
 * and parent driver changes send a timestamped RPC to all peers. Each receiver applies it in
 * SetTrailerStat, which plays sounds and moves the control hooks and input hint to the local
 * driver. While attached, the controller also listens to the base parent vehicle's enabled,
 * driver, disable and wheel-update events and copies the parent's enabled state onto this vehicle.
 * Subclasses supply extra controls through OnStartControling and OnStopControling.
 */
using HawkNetworking;
using Unity.Collections;
using UnityEngine;

/// <summary>
/// Allows for controling a trailer when attached to.
/// </summary>
[DisallowMultipleComponent]
public abstract class PlayerVehicleTrailerControl : MonoBehaviour
{
    /// <summary>
    /// The detach hint is added and removed under this key, with this component as the owner, so
    /// both calls must match.
    /// </summary>
    const string DetachTrailerID = "Vehicle_Special_2";

    [SerializeField][FMODUnity.EventRef] string trailerAttachSound = "event:/Vehicles/Trailer_Attach";
    [SerializeField][FMODUnity.EventRef] string trailerDetachSound = "event:/Vehicles/Trailer_Detach";

    /// <summary>
    /// RPC indices are assigned in RegisterRPCs, which runs through the owning PlayerVehicle's
    /// registerRPCs callback.
    /// </summary>
    byte RPC_CLIENT_TRAILER_STAT_CHANGED;
    byte RPC_SERVER_REQUEST_TRAILER_DETACH;

    protected HawkNetworkObject networkObject;

    PlayerVehicle connectedParent;
    PlayerVehicle playerVehicle;
    /// <summary>
    /// The layer is -1 when unattached, 1 for a trailer on a plain vehicle, and n+1 for a trailer
    /// behind a layer-n trailer.
    /// </summary>
    int connectedLayer;

    // Relative vehicle to control.
    PlayerVehicleTrailerConnectorPart connectorPart;
    /// <summary>
    /// Driver as last received over the network. It gets control hooks and the hint only on the
    /// peer where it is local.
    /// </summary>
    PlayerController driverController;

    protected Rigidbody rigidbody;
    PlayerVehicleRoadMovement roadMovement;

    /// <summary>
    /// Highest stat timestep applied so far. Older or equal updates are dropped, so late packets
    /// cannot roll the state back.
    /// </summary>
    ulong trailerStatChangedTimestep;

    protected abstract void OnStartControling(PlayerController driverController);
    protected abstract void OnStopControling(PlayerController driverController);

    /// <summary>
    /// All wiring happens here. The connector part is searched for in children, so it must sit
    /// under this object for hitch events to reach TrailerConnected and TrailerDisconnected.
    /// </summary>
    protected virtual void Awake()
    {
        playerVehicle = GetComponent<PlayerVehicle>();
        if (playerVehicle)
        {
            playerVehicle.registerRPCs.AddCallback(RegisterRPCs);
            playerVehicle.networkStart.AddCallback(NetworkStart);

            playerVehicle.onVehicleEnabledChanged += OnVehicleEnabledChanged;
        }

        roadMovement = GetComponent<PlayerVehicleRoadMovement>();

        rigidbody = GetComponent<Rigidbody>();

        connectorPart = GetComponentInChildren<PlayerVehicleTrailerConnectorPart>();
        if (connectorPart)
        {
            connectorPart.onConnected += TrailerConnected;
            connectorPart.onDisconnected += TrailerDisconnected;
        }
    }

    protected virtual void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_TRAILER_STAT_CHANGED = networkObject.RegisterRPC(ClientTrailerStatChanged);
        RPC_SERVER_REQUEST_TRAILER_DETACH = networkObject.RegisterRPC(ClientRequestTrailerDetach);
    }

    protected virtual void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    /// <summary>
    /// Removes the local driver's hint, then unsubscribes from the parent. On the server,
    /// SetConnectedParent(null) also resends the stat without a driver.
    /// </summary>
    protected virtual void OnDestroy()
    {
        if (driverController && driverController.IsLocal())
        {
            StopControling(driverController);
        }

        SetConnectedParent(null);
    }

    protected virtual void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        // Disabling the component also stops Unity calling subclass physics steps such as the
        // plow's FixedUpdate.
        enabled = bVehicleEnabled;

        if (rigidbody)
        {
            if (bVehicleEnabled)
            {
                rigidbody.collisionDetectionMode = CollisionDetectionMode.Continuous;
            }
            else
            {
                rigidbody.collisionDetectionMode = CollisionDetectionMode.Discrete;
            }
        }
    }
    
    /// <summary>
    /// Raised by the connector part after Connect succeeds. The stat goes out only if this peer is
    /// the server, and the parent's current driver becomes the trailer's driver.
    /// </summary>
    void TrailerConnected(PlayerVehicle connectedParent, PlayerVehicleTrailerConnector connectedTrailer, int connectedLayer)
    {
        // Set stat.
        ServerSetTrailerStat(connectedLayer, connectedParent.GetDriverPlayerController());

        // Listen for when the vehicles driver changes and vehicle state changes.
        SetConnectedParent(connectedParent);
    }

    /// <summary>
    /// The old driver is passed, but receivers drop it anyway because the layer is -1.
    /// </summary>
    void TrailerDisconnected(PlayerVehicle connectedParent, PlayerVehicleTrailerConnector connectedTrailer, int connectedLayer)
    {
        // Reset stat.
        ServerSetTrailerStat(-1, driverController);

        // Stop listening for when the vehicles driver changes and vehicle state changes.
        SetConnectedParent(null);
    }

    protected virtual void OnTrailerConnected()
    {
        if (!string.IsNullOrEmpty(trailerAttachSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(trailerAttachSound, transform.position);
        }
    }

    protected virtual void OnTrailerDisconnected()
    {
        if (!string.IsNullOrEmpty(trailerDetachSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(trailerDetachSound, transform.position);
        }
    }

    protected virtual void OnConnectedParentDisabled(PlayerVehicle playerVehicle)
    {

    }

    /// <summary>
    /// Moves every subscription from the old base parent to the new one. The removal half reads
    /// this.connectedParent, so it must run before the field is overwritten; otherwise the old
    /// parent keeps calling into this trailer. While attached, the parent's onUpdateWheels also
    /// drives this trailer's road movement.
    /// </summary>
    void SetConnectedParent(PlayerVehicle connectedParent)
    {
        if (this.connectedParent)
        {
            this.connectedParent.onVehicleEnabledChanged -= new PlayerVehicle.OnVehicleEnabledDelegate(SetVehicleEnabled);
            this.connectedParent.onPlayerDriverChanged -= OnPlayerDriverChanged;
            this.connectedParent.onDisable.RemoveCallback(OnConnectedParentDisabled);

            if (roadMovement)
            {
                PlayerVehicleRoad vehicleRoad = this.connectedParent as PlayerVehicleRoad;
                if (vehicleRoad)
                {
                    PlayerVehicleRoadMovement vehicleRoadMovement = vehicleRoad.GetComponent<PlayerVehicleRoadMovement>();
                    if (vehicleRoadMovement)
                    {
                        vehicleRoadMovement.onUpdateWheels -= roadMovement.UpdateWheels;
                    }
                }
            }
        }

        this.connectedParent = connectedParent;
        if (connectedParent)
        {
            this.connectedParent.onVehicleEnabledChanged += new PlayerVehicle.OnVehicleEnabledDelegate(SetVehicleEnabled);
            this.connectedParent.onPlayerDriverChanged += OnPlayerDriverChanged;
            this.connectedParent.onDisable.AddCallback(OnConnectedParentDisabled); // If the vehicle is deleted then we need to update our controler.

            if (roadMovement)
            {
                PlayerVehicleRoad vehicleRoad = this.connectedParent as PlayerVehicleRoad;
                if (vehicleRoad)
                {
                    PlayerVehicleRoadMovement vehicleRoadMovement = vehicleRoad.GetComponent<PlayerVehicleRoadMovement>();
                    if (vehicleRoadMovement)
                    {
                        vehicleRoadMovement.onUpdateWheels += roadMovement.UpdateWheels;
                    }
                }
            }

            // Assume correct stats if connected to the parent.
            SetVehicleEnabled(connectedParent.IsVehicleEnabled());
            OnPlayerDriverChanged(null, null, connectedParent.GetDriverPlayerController());
        }
        else
        {
            // Loss of parent/driver so call.
            OnPlayerDriverChanged(null, null, null);
            SetVehicleEnabled(false);
        }
    }

    /// <summary>
    /// Disconnect this trailer from the linked vehicle if connected.
    /// </summary>
    public void DisconnectTrailer()
    {
        // The part's Disconnect raises onDisconnected, which comes back into TrailerDisconnected.
        if (connectorPart)
        {
            connectorPart.Disconnect();
        }
    }

    /// <summary>
    /// Called only for a local driver. The hint gets the negated layer as an argument (layer 2
    /// gives -2), so each trailer in a chain passes a different value.
    /// </summary>
    void StartControling(PlayerController driverController)
    {
        OnStartControling(driverController);

        var playerControllerInputHint = driverController.GetPlayerControllerInputHint();
        if (playerControllerInputHint)
        {
            string hintText = UnityEngine.Localization.Settings.LocalizationSettings.StringDatabase.GetLocalizedString("InputHints", "InputHint_Trailer_Detach");
            playerControllerInputHint.AddHint(this, DetachTrailerID, hintText, OnDetachTrailer_ButtonUpdate, -GetConnectedLayer(), false);
        }
    }

    void StopControling(PlayerController driverController)
    {
        OnStopControling(driverController);

        var playerControllerInputHint = driverController.GetPlayerControllerInputHint();
        if (playerControllerInputHint)
        {
            playerControllerInputHint.RemoveHint(this, DetachTrailerID);
        }
    }

    /// <summary>
    /// Polled by the input hint system. A press asks every peer to run ClientRequestTrailerDetach,
    /// and each peer checks the sender itself.
    /// </summary>
    void OnDetachTrailer_ButtonUpdate(InputHintData hintData, Rewired.Player player)
    {
        if (player.GetButtonDown(hintData.actionName))
        {
            networkObject.SendRPC(RPC_SERVER_REQUEST_TRAILER_DETACH, RPCRecievers.All);
        }
    }

    /// <summary>
    /// Resends the current layer with the new driver, so all peers move the control hooks to that
    /// player.
    /// </summary>
    void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        ServerSetTrailerStat(connectedLayer, currentDriver);
    }

    /// <summary>
    /// Set the connected layer (-1 = no connection, 1+ = is connected).
    /// </summary>
    void ServerSetTrailerStat(int connectedLayer, PlayerController driverController)
    {
        // Payload order is timestep, layer as sbyte, a has-driver flag, then the driver's network
        // ID only when a driver exists. ClientTrailerStatChanged reads the fields in exactly that
        // order. Peers that are not the server, or that have not had NetworkStart yet, send
        // nothing.
        if (networkObject != null && networkObject.IsServer())
        {
            if (driverController)
            {
                networkObject.SendRPC(RPC_CLIENT_TRAILER_STAT_CHANGED, true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), (sbyte)connectedLayer, true, driverController.networkObject.GetNetworkID());
            }
            else
            {
                networkObject.SendRPC(RPC_CLIENT_TRAILER_STAT_CHANGED, true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), (sbyte)connectedLayer, false);
            }
        }
    }

    void ClientRequestTrailerDetach(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only the owner of the current driver's network object can detach. A request is ignored
        // when there is no driver or another peer sent it.
        if (driverController && driverController.networkObject.GetOwner() == info.sender)
        {
            DisconnectTrailer();
        }
    }

    void ClientTrailerStatChanged(HawkNetReader reader, HawkRPCInfo info)
    {
        // Update the state on the network.
        ulong timestep = reader.ReadUInt64();
        // Example: after timestep 40 has been applied, a delayed packet stamped 38 or 40 returns
        // here before the rest of its fields are read.
        if (trailerStatChangedTimestep >= timestep)
        {
            return;
        }
        trailerStatChangedTimestep = timestep;

        int connectedLayer = reader.ReadSByte();
        bool bHasDriver = reader.ReadBoolean();

        // The network ID is present only when the flag is true, matching the two send forms.
        if (bHasDriver)
        {
            // Get driver of the vehicle to control the trailer as well.
            uint networkID = reader.ReadUInt32();
            PlayerController controller = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(networkID);

            // Update stat.
            SetTrailerStat(connectedLayer, controller);
        }
        else
        {
            // Update stat.
            SetTrailerStat(connectedLayer, null);
        }
    }

    void SetVehicleEnabled(bool bEnabled)
    {
        if (playerVehicle)
        {
            playerVehicle.SetVehicleEnabled(bEnabled, true, false);
        }
    }

    /// <summary>
    /// Runs on every receiver. Order matters here: the old local driver's controls and hint are
    /// removed before driverController is replaced. If the swap came first, StopControling would
    /// act on the new driver and the old driver would keep the detach hint. A layer of -1 always
    /// clears the driver, whatever was sent.
    /// </summary>
    void SetTrailerStat(int connectedLayer, PlayerController currentDriver)
    {
        this.connectedLayer = connectedLayer;

        if (connectedLayer != -1)
        {
            OnTrailerConnected();
        }
        else
        {
            // A detached trailer never keeps a driver.
            currentDriver = null;

            OnTrailerDisconnected();
        }

        // Disable controling of the last driver.
        if (driverController && driverController.IsLocal())
        {
            StopControling(driverController);
        }

        // Update the controling driver.
        driverController = currentDriver;

        PlayerVehicleRoadMovement roadMovement = playerVehicle.GetComponent<PlayerVehicleRoadMovement>();
        if (roadMovement)
        {
            roadMovement.SetOverrideSmoothWheels(driverController);
        }

        // Enable controling of the new driver.
        if (driverController && driverController.IsLocal())
        {
            StartControling(driverController);
        }
    }

    /// <summary>
    /// Stops and restarts control for the same local driver, so subclass hooks are rebuilt and the
    /// hint is re-added with the current layer.
    /// </summary>
    protected void RefreshControling()
    {
        // Disable controling of the last driver.
        if (driverController && driverController.IsLocal())
        {
            StopControling(driverController);
        }

        // Enable controling of the new driver.
        if (driverController && driverController.IsLocal())
        {
            StartControling(driverController);
        }
    }

    public bool IsConnected()
    {
        // Any layer other than -1 counts as connected.
        return connectedLayer != -1;
    }

    /// <summary>
    /// -1 = Not connected.<para/>
    /// 1+ = Is connected.
    /// </summary>
    public int GetConnectedLayer()
    {
        return connectedLayer;
    }

    /// <summary>
    /// Get the base parent of this trailer vehicle.
    /// </summary>
    /// <returns>Base parent vehicle of this trailer (chain of trailers + whatever is connected to the base parent).</returns>
    public PlayerVehicle GetParentVehicle()
    {
        return connectedParent;
    }

    public PlayerController GetConnectedDriver()
    {
        return driverController;
    }
}
