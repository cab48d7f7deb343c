/*
 * Runs a vehicle customization bay over the network. The server watches the bay and door triggers
 * with two coroutines. One opens and closes the shutter door. The other admits a personal,
 * customizable vehicle that its owner is driving, then locks it, makes it indestructible and sends
 * an RPC to that driver's client. The client then loads the display prefab asynchronously. Apply
 * and cancel requests travel back to the server, which checks the sender and ends the session.
 * activeVehicle (read through InUse) and waitingForVehicleToLeave hold back new sessions until the
 * last customized vehicle has left the bay. Separate notification triggers show local prompts for
 * vehicles that cannot be customized.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using UnityEngine.ResourceManagement.AsyncOperations;

using HawkNetworking;

[DisallowMultipleComponent]
public class VehicleCustomizeShop : HawkNetworkBehaviour, IVehicleCustomizeShop {
    /// <summary>
    /// RPC ids are filled in by RegisterRPCs; the SendRPC calls below depend on that registration
    /// having run first.
    /// </summary>
    private byte RPC_CLIENT_PLAYER_VEHICLE_ENTERED_SHOP;
    private byte RPC_CLIENT_PLAYER_VEHICLE_EXITED_SHOP;
    private byte RPC_SERVER_REQUEST_CANCEL;
    private byte RPC_SERVER_REQUEST_APPLY;

    [SerializeField]
    private VehicleTriggerEvent vehicleTriggerEvent;
    [SerializeField]
    private AssetReference customizeShopDisplayPrefab;
    [SerializeField]
    private VehicleTriggerEvent shutterDoorTrigger;
    [SerializeField]
    private VehicleTriggerEvent shutterSensorTrigger;
    [SerializeField]
    private VehicleTriggerEventNetworked notificationTrigger;
    [SerializeField]
    private ShutterDoor shutterDoor;
    [SerializeField]
    private LocalizedString nonPersonalVehicleText;
    [SerializeField]
    private LocalizedString nonCustomizableVehicleText;

    /// <summary>
    /// A non-null activeVehicle marks an open session. ServerEnterShop sets it and ServerExitShop
    /// clears it, and InUse reads it.
    /// </summary>
    private PlayerVehicle activeVehicle;
    /// <summary>
    /// Set once a session ends while the vehicle is still active. It is cleared only when that same
    /// vehicle leaves the bay trigger. Both coroutines wait on it before starting a new cycle.
    /// </summary>
    private PlayerVehicle waitingForVehicleToLeave;
    private PlayerController activeController;
    private VehicleCustomizeShopDisplay activeDisplay;

    [SerializeField]
    private int cost = 50;

    /// <summary>
    /// A null handle means the coroutine is not running. Each coroutine nulls its own handle when
    /// it finishes, and the start sites check for null so only one copy runs at a time.
    /// </summary>
    private Coroutine serverTriggerCoroutine;
    private Coroutine serverShutterDoorCoroutine;

    /// <summary>
    /// Client-side guard while the async prefab load is pending, so a second entered RPC does not
    /// spawn a second display.
    /// </summary>
    private bool bSpawningDisplay;

    protected override void Awake() {
        base.Awake();

        // Subscriptions happen on every peer; the server-only logic is gated inside each handler.
        vehicleTriggerEvent.onVehicleEntered += OnVehicleEnteredShopTrigger;
        vehicleTriggerEvent.onVehicleExited += OnVehicleExitedShopTrigger;

        shutterDoorTrigger.onVehicleEntered += OnShutterDoorTriggerEntered;
        shutterDoorTrigger.onVehicleExited += OnShutterDoorTriggerExited;

        notificationTrigger.onVehicleEntered += OnNotficationVehicleEntered;
        notificationTrigger.onVehicleExited += OnNotficationVehicleExited;
    }

    protected override void OnDestroy() {
        base.OnDestroy();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject) {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAYER_VEHICLE_ENTERED_SHOP = networkObject.RegisterRPC(ClientPlayerVehicleEnteredShop);
        RPC_CLIENT_PLAYER_VEHICLE_EXITED_SHOP = networkObject.RegisterRPC(ClientPlayerVehicleExitedShop);

        RPC_SERVER_REQUEST_CANCEL = networkObject.RegisterRPC(ServerRequestCancel);
        RPC_SERVER_REQUEST_APPLY = networkObject.RegisterRPC(ServerRequestApply);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject) {
        base.NetworkStart(networkObject);
    }

    /// <summary>
    /// First waits until no vehicle is pending exit and no session is open. If an owner-driven
    /// customizable vehicle is at the door, it opens the door and rechecks the list every second
    /// until no such vehicle is found. It then runs every frame while the door is open or moving,
    /// choosing open or closed, and ends once the door is closed and still.
    /// </summary>
    private IEnumerator ServerShutterDoorEnumerator() {
        bool bFullOpen = true;
        List<PlayerVehicle> vehicles = shutterDoorTrigger.GetVehicles();

        // One WaitForSeconds is created up front and reused on every poll.
        WaitForSeconds delay = new WaitForSeconds(1.0f);

        while (waitingForVehicleToLeave || InUse()) {
            yield return null;
        }

        if (ContainsValidPersonalVehicleWithOwner(vehicles, out PlayerVehicle personalVehicle)) {
            shutterDoor.ServerSetShutterOpen(true);

            while (ContainsValidPersonalVehicleWithOwner(vehicles, out personalVehicle)) {
                yield return delay;
            }
        }

        while (shutterDoor.IsOpen() || shutterDoor.IsMoving()) {
            yield return null;

            List<PlayerVehicle> sensorPlayerVehicles = shutterSensorTrigger.GetVehicles();

            // The door stays open while anything is in the outer sensor trigger.
            bool bOpen = sensorPlayerVehicles.Count > 0;

            int vehiclesInsideCount = vehicleTriggerEvent.GetVehicles().Count;
            // For example, with two vehicles in the bay the count is 2, which is above 1, so the
            // door stays open and cannot shut with both inside.
            if (vehiclesInsideCount > 1) {
                bOpen = true;
            }

            foreach (PlayerVehicle playerVehicle in vehicleTriggerEvent.GetVehicles()) {
                if (playerVehicle == null) {
                    continue;
                }

                // Any vehicle in the bay not driven by its owner forces the door open, since
                // bFullOpen is true, and ends the scan.
                if (playerVehicle.IsDriverTheOwner() == false) {
                    bOpen = bFullOpen;
                    break;
                }
            }

            if (bOpen) {
                shutterDoor.ServerSetShutterOpen(true);
            } else {
                shutterDoor.ServerSetShutterOpen(false);
            }
        }

        // Clearing the handle lets the trigger handlers start a fresh run later.
        serverShutterDoorCoroutine = null;
    }

    /// <summary>
    /// Waits for the previous vehicle to leave, then pauses one second. It then polls each frame
    /// until either the bay is empty, or it holds an owner-driven customizable vehicle and the door
    /// is fully closed. For example, if a vehicle enters while the door is open, the loop keeps
    /// waiting until the shutter has finished closing.
    /// </summary>
    private IEnumerator ServerEnterTriggerEnumerator() {
        List<PlayerVehicle> vehicles = vehicleTriggerEvent.GetVehicles();
        while (waitingForVehicleToLeave != null) {
            yield return null;
        }

        yield return new WaitForSeconds(1.0f);

        do {
            yield return null;
        } while (vehicles.Count != 0 && (!ContainsValidPersonalVehicleWithOwner(vehicles, out PlayerVehicle vPlayerVehicle) || shutterDoor.IsMoving() || shutterDoor.IsOpen()));

        // A session starts only if the door is closed and still and a valid vehicle is present.
        // Otherwise the bay emptied out, and control passes to the door coroutine.
        PlayerVehicle inUseVehicle = null;
        if (!shutterDoor.IsMoving() && !shutterDoor.IsOpen() && ContainsValidPersonalVehicleWithOwner(vehicles, out inUseVehicle)) {
            PlayerController driverController = inUseVehicle.GetDriverPlayerController();

            ServerEnterShop(inUseVehicle, driverController);
            inUseVehicle.SetLockMovement(this, true);
        } else {
            if (serverShutterDoorCoroutine == null) {
                serverShutterDoorCoroutine = StartCoroutine(ServerShutterDoorEnumerator());
            }
        }

        // ServerExitShop clears activeVehicle, which releases this wait.
        while (InUse()) {
            yield return null;
        }

        yield return null;

        // If the vehicle survived the session, it is marked as pending exit, unlocked and let out
        // through the opened door. If it was removed, or no session ran, the door coroutine takes
        // over.
        if (inUseVehicle != null && inUseVehicle.gameObject.activeInHierarchy) {
            waitingForVehicleToLeave = inUseVehicle;

            inUseVehicle.SetLockMovement(this, false);

            shutterDoor.ServerSetShutterOpen(true);
        } else {
            if (serverShutterDoorCoroutine == null) {
                serverShutterDoorCoroutine = StartCoroutine(ServerShutterDoorEnumerator());
            }
        }

        serverTriggerCoroutine = null;
    }

    /// <summary>
    /// Refuses a second session. Otherwise it records the vehicle and driver, resets damage when
    /// the destructable component exists, makes the vehicle indestructible and listens for the
    /// driver's destruction.
    /// </summary>
    private void ServerEnterShop(PlayerVehicle playerVehicle, PlayerController driverController) {
        if (InUse()) {
            Debug.LogError("The shop is already in use!");
            return;
        }

        this.activeVehicle = playerVehicle;
        this.activeController = driverController;

        PlayerVehicleDestructable playerVehicleDestructable = activeVehicle.GetComponent<PlayerVehicleDestructable>();
        if (playerVehicleDestructable != null) {
            playerVehicleDestructable.ServerResetVehicle();
        }

        playerVehicle.SetIndestructable(this, true);

        activeController.onServerPlayerDestroyed += OnServerShopPlayerDestroyed;

        // The RPC goes only to the client that owns the driver's controller, so only that client
        // opens a display. The vehicle id is written before the controller id, matching the read
        // order in ClientPlayerVehicleEnteredShop.
        networkObject.SendRPC(RPC_CLIENT_PLAYER_VEHICLE_ENTERED_SHOP, driverController.networkObject.GetOwner(), playerVehicle.networkObject.GetNetworkID(), driverController.networkObject.GetNetworkID());
    }

    /// <summary>
    /// Server only, and a no-op without both an active vehicle and a controller. It undoes what
    /// ServerEnterShop set up, tells the driver's client, then clears state so InUse turns false.
    /// </summary>
    private void ServerExitShop() {
        if (networkObject == null || !networkObject.IsServer()) {
            return;
        }

        if (!activeController || !activeVehicle) {
            return;
        }

        activeController.onServerPlayerDestroyed -= OnServerShopPlayerDestroyed;

        activeVehicle.SetIndestructable(this, false);

        networkObject.SendRPC(RPC_CLIENT_PLAYER_VEHICLE_EXITED_SHOP, activeController.networkObject.GetOwner(), activeVehicle.networkObject.GetNetworkID(), activeController.networkObject.GetNetworkID());

        this.activeVehicle = null;
        this.activeController = null;
    }

    /// <summary>
    /// If the driver is destroyed mid-session, the vehicle is vanished and the session is ended so
    /// the bay can free up.
    /// </summary>
    private void OnServerShopPlayerDestroyed(PlayerController playerController, PlayerCharacter playerCharacter) {
        if (activeVehicle) {
            VanishComponent.VanishAndDestroy(activeVehicle.gameObject);
        }

        ServerExitShop();
    }

    /// <summary>
    /// Returns the first vehicle whose driver is its owner and which has a
    /// PlayerVehicleCustomizeBase on itself or a parent. An empty list gives false with a null
    /// vehicle.
    /// </summary>
    private bool ContainsValidPersonalVehicleWithOwner(List<PlayerVehicle> vehicles, out PlayerVehicle vehicle) {
        vehicle = null;

        for (int i = 0; i < vehicles.Count; i++) {
            if (vehicles[i].IsDriverTheOwner() && vehicles[i].GetComponentInParent<PlayerVehicleCustomizeBase>()) {
                vehicle = vehicles[i];
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only a local controller can ask; the server gets just its network id and checks ownership
    /// itself.
    /// </summary>
    public void RequestCancel(PlayerController playerController) {
        if (!playerController || !playerController.IsLocal()) {
            return;
        }

        if (this.networkObject != null && playerController && playerController.IsLocal()) {
            networkObject.SendRPC(RPC_SERVER_REQUEST_CANCEL, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
        }
    }

    /// <summary>
    /// The payload is the controller id followed by the serialized data, the same order
    /// ServerRequestApply reads them in.
    /// </summary>
    public void RequestBuy(PlayerController playerController, VehicleCustomizeDataBase vehicleCustomizeData) {
        if (!playerController || !playerController.IsLocal()) {
            return;
        }

        if (this.networkObject != null && playerController && playerController.IsLocal()) {
            networkObject.SendRPC(RPC_SERVER_REQUEST_APPLY, RPCRecievers.Server, playerController.networkObject.GetNetworkID(), vehicleCustomizeData.SerializeNonAlloc());
        }
    }

    /// <summary>
    /// Watches for driver changes only when the current driver is local, so a later seat swap
    /// updates the prompt.
    /// </summary>
    private void OnNotficationVehicleEntered(PlayerVehicle playerVehicle) {
        PlayerController playerController = playerVehicle.GetDriverPlayerController();

        if (playerController && playerController.IsLocal()) {
            playerVehicle.onPlayerDriverChanged += OnNotficationVehicleDriverChanged;
        }

        UpdateNotification(playerVehicle);
    }

    /// <summary>
    /// Applies only to a local driver. A vehicle that is not this driver's personal one gets the
    /// non-personal text. A personal vehicle without a customize component on its own object gets
    /// the non-customizable text. A personal, customizable vehicle gets no prompt.
    /// </summary>
    private void UpdateNotification(PlayerVehicle playerVehicle) {
        if (playerVehicle == null) {
            return;
        }

        PlayerController playerController = playerVehicle.GetDriverPlayerController();

        if (playerController && playerController.IsLocal()) {
            if (!playerVehicle.IsPersonalVehicle(playerController)) {
                PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
                if (playerControllerInteractor) {
                    playerControllerInteractor.ShowInteractNotification(this, null, nonPersonalVehicleText.GetLocalizedString(), false);
                }
            } else if (!playerVehicle.GetComponent<PlayerVehicleCustomizeBase>()) {
                PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
                if (playerControllerInteractor) {
                    playerControllerInteractor.ShowInteractNotification(this, null, nonCustomizableVehicleText.GetLocalizedString(), false);
                }
            }
        }
    }

    /// <summary>
    /// Hides the prompt for a local driver who left the seat, then re-evaluates it for a new local
    /// driver. The vehicle is found as a parent of the seat interaction.
    /// </summary>
    private void OnNotficationVehicleDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver) {
        if (previousDriver && previousDriver.IsLocal()) {
            PlayerControllerInteractor playerControllerInteractor = previousDriver.GetPlayerControllerInteractor();
            if (playerControllerInteractor) {
                playerControllerInteractor.HideInteractNotification(this);
            }
        }

        if (currentDriver && currentDriver.IsLocal()) {
            UpdateNotification(actionInteract.GetComponentInParent<PlayerVehicle>());
        }
    }

    /// <summary>
    /// Unsubscribing is unconditional; removing a handler that was never added does nothing in C#.
    /// </summary>
    private void OnNotficationVehicleExited(PlayerVehicle playerVehicle) {
        playerVehicle.onPlayerDriverChanged -= OnNotficationVehicleDriverChanged;

        PlayerController playerController = playerVehicle.GetDriverPlayerController();

        if (playerController && playerController.IsLocal()) {
            PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
            if (playerControllerInteractor) {
                playerControllerInteractor.HideInteractNotification(this);
            }
        }
    }

    /// <summary>
    /// Every entry restarts the door coroutine from its beginning, so it re-reads the triggers
    /// instead of carrying on a stale run.
    /// </summary>
    private void OnShutterDoorTriggerEntered(PlayerVehicle playerVehicle) {
        if (networkObject.IsServer()) {
            if (serverShutterDoorCoroutine != null) {
                StopCoroutine(serverShutterDoorCoroutine);
                serverShutterDoorCoroutine = null;
            }

            if (serverShutterDoorCoroutine == null) {
                serverShutterDoorCoroutine = StartCoroutine(ServerShutterDoorEnumerator());
            }
        }
    }

    private void OnShutterDoorTriggerExited(PlayerVehicle playerVehicle) {
        
    }

    /// <summary>
    /// Several vehicles entering share one running coroutine; later entries are ignored until it
    /// finishes.
    /// </summary>
    private void OnVehicleEnteredShopTrigger(PlayerVehicle playerVehicle) {
        if (networkObject.IsServer() && serverTriggerCoroutine == null) {
            serverTriggerCoroutine = StartCoroutine(ServerEnterTriggerEnumerator());
        }
    }

    /// <summary>
    /// Runs on every peer, but only the server's coroutines read waitingForVehicleToLeave.
    /// </summary>
    private void OnVehicleExitedShopTrigger(PlayerVehicle playerVehicle) {
        if (this.waitingForVehicleToLeave == playerVehicle) {
            this.waitingForVehicleToLeave = null;
        }
    }

    /// <summary>
    /// The sender must own the controller, and that controller must be driving the active vehicle.
    /// The vehicle's current data is exported as an instance of the right type, overwritten from
    /// the received bytes, imported back, and the session is closed. The bytes are read only after
    /// these checks pass.
    /// </summary>
    private void ServerRequestApply(HawkNetReader reader, HawkRPCInfo info) {
        uint playerControllerNetworkId = reader.ReadUInt32();

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerControllerNetworkId);
        if (playerController && playerController.networkObject.GetOwner() == info.sender) {
            if (activeVehicle && activeVehicle.GetDriverPlayerController() == playerController) {
                PlayerVehicleCustomizeBase playerVehicleCustomize = activeVehicle.GetVehicleCustomize();
                if (playerVehicleCustomize) {
                    VehicleCustomizeDataBase vehicleCustomizeData = playerVehicleCustomize.ExportVehicleCustomizeData();
                    if (vehicleCustomizeData != null) {
                        vehicleCustomizeData.Deserialize(reader.ReadBytesAndSize());

                        playerVehicleCustomize.ImportVehicleCustomizeData(vehicleCustomizeData);

                        ServerExitShop();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Uses the same ownership and driver checks as apply, but ends the session without changing
    /// the vehicle.
    /// </summary>
    private void ServerRequestCancel(HawkNetReader reader, HawkRPCInfo info) {
        uint playerControllerNetworkId = reader.ReadUInt32();

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerControllerNetworkId);
        if (playerController && playerController.networkObject.GetOwner() == info.sender) {
            if (activeVehicle && activeVehicle.GetDriverPlayerController() == playerController) {
                ServerExitShop();
            }
        }
    }

    /// <summary>
    /// Accepted only from the host, and only for a local driver. The display is spawned 5000 units
    /// above the origin. A result without the display component is released again. A failed load
    /// just clears the spawning flag.
    /// </summary>
    private void ClientPlayerVehicleEnteredShop(HawkNetReader reader, HawkRPCInfo info) {
        if (!info.sender.IsHost) {
            return;
        }

        PlayerVehicle playerVehicle = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<PlayerVehicle>(reader.ReadUInt32());
        PlayerController driverController = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<PlayerController>(reader.ReadUInt32());

        if (playerVehicle && driverController && driverController.IsLocal()) {
            if (bSpawningDisplay || activeDisplay) {
                return;
            }

            bSpawningDisplay = true;
            customizeShopDisplayPrefab.InstantiateAsync(Vector3.up * 5000.0f, Quaternion.identity).Completed += (AsyncOperationHandle<GameObject> x) => {
                bSpawningDisplay = false;

                if (x.Status == AsyncOperationStatus.Succeeded) {
                    VehicleCustomizeShopDisplay vehicleCustomizeShop = x.Result.GetComponent<VehicleCustomizeShopDisplay>();
                    if (vehicleCustomizeShop) {
                        activeDisplay = vehicleCustomizeShop;
                        activeDisplay.StartCustomize(this, driverController, playerVehicle);
                    } else {
                        AddressablesHelper.DestroyRelease(x.Result);
                    }
                }
            };
        }
    }

    /// <summary>
    /// Tears down the display and releases its addressable instance; with no display present
    /// nothing happens.
    /// </summary>
    private void ClientPlayerVehicleExitedShop(HawkNetReader reader, HawkRPCInfo info) {
        if (!info.sender.IsHost) {
            return;
        }

        PlayerVehicle playerVehicle = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<PlayerVehicle>(reader.ReadUInt32());
        PlayerController driverController = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<PlayerController>(reader.ReadUInt32());

        if (playerVehicle && driverController && driverController.IsLocal()) {
            if (!activeDisplay) {
                return;
            }

            activeDisplay.StopCustomize(this, driverController, playerVehicle);
            AddressablesHelper.DestroyRelease(activeDisplay.gameObject);
            activeDisplay = null;
        }
    }

    /// <summary>
    /// Unity's bool conversion makes this false for a null or destroyed vehicle.
    /// </summary>
    public bool InUse() {
        return activeVehicle;
    }

    /// <summary>
    /// The serialized cost, 50 by default, is used by the display for the affordability check and
    /// the money deduction.
    /// </summary>
    public int GetCost() {
        return this.cost;
    }
}
