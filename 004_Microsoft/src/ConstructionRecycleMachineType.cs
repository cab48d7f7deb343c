/*
 * Base for one recycling machine station. Its on/off state is set only on the server, replicated
 * through a buffered RPC, and handled by OnTurnOn and OnTurnOff on each peer. A local seated
 * driver gets UI and control while the machine is on, through the StartControlling, OnUIReady and
 * StopControlling hooks that subclasses extend.
 */
using System;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class ConstructionRecycleMachineType : HawkNetworkSubBehaviour {
    [SerializeField] private int seatLocation;
    [SerializeField] private ActionEnterExitInteract seatInteract;
    [SerializeField] private GameObject[] turnOnGameObjects;
    [SerializeField] private AssetReference uiPrefab;

    private Action<ConstructionRecycleMachineType> onComplete;
    private bool bOn;
    protected UIElement currentUI;

    private byte RPC_CLIENT_SET_ON;

    public override void RegisterRPCs(HawkNetworkObject networkObject) {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn);
    }

    public override void NetworkStart(HawkNetworkObject networkObject) {
        base.NetworkStart(networkObject);

        // Handles a driver who was seated before network start, then follows later seat changes.
        OnDriverChanged(seatInteract, null, seatInteract.GetDriverController());
        seatInteract.onDriverChanged += OnDriverChanged;
    }

    protected virtual void OnDestroy() {
        if(currentUI) {
            Addressables.ReleaseInstance(currentUI.gameObject);
        }
    }

    protected virtual void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver) {
        // Driver changes while the machine is off are ignored, because OnTurnOn starts control for
        // whoever is seated.
        if(bOn) {
            if(previousDriver && previousDriver.IsLocal()) {
                StopControlling(previousDriver);
            }

            if(currentDriver && currentDriver.IsLocal()) {
                StartControlling(currentDriver);
            }
        }
    }

    protected virtual void StartControlling(PlayerController localController) {
        var playerControllerUI = localController.GetPlayerControllerUI();
        if(playerControllerUI && uiPrefab.RuntimeKeyIsValid()) {
            var playerControllerCanvas = playerControllerUI.GetPlayerBasedUI();
            if(playerControllerCanvas) {
                var jobUICanvas = playerControllerCanvas.GetUIJobCanvas();
                if (jobUICanvas) {
                    // The UI loads asynchronously. On arrival it is kept only if the same driver
                    // is still seated and the machine is still on, and no UI exists yet. Otherwise
                    // it is destroyed and released.
                    jobUICanvas.CreateAddressable(uiPrefab, (UIElement ui) => {
                        if(localController == GetDriverController() && bOn) {
                            if(currentUI != null) {
                                AddressablesHelper.DestroyRelease(ui.gameObject);
                                return;
                            }

                            currentUI = ui;
                            OnUIReady(currentUI);
                        } else {
                            AddressablesHelper.DestroyRelease(ui.gameObject);
                        }
                    });
                }
            }
        }
    }

    protected virtual void OnUIReady(UIElement ui) {

    }

    protected virtual void StopControlling(PlayerController localController) {
        if(currentUI) {
            AddressablesHelper.DestroyRelease(currentUI.gameObject);
            currentUI = null;
        }
    }

    public void TurnOn(Action<ConstructionRecycleMachineType> onComplete) {
        if(bOn || networkObject == null || !networkObject.IsServer()) {
            return;
        }

        // Buffered so peers that join later also receive the on state. The server applies OnTurnOn
        // directly.
        networkObject.SendRPC(RPC_CLIENT_SET_ON, true, RPCRecievers.AllBuffered, true);
        this.onComplete = onComplete;
        OnTurnOn();
    }

    protected virtual void OnTurnOn() {
        bOn = true;
        for (int i = 0; i < turnOnGameObjects.Length; i++) {
            if (turnOnGameObjects[i]) {
                turnOnGameObjects[i].SetActive(true);
            }
        }

        PlayerController driver = GetDriverController();
        if(driver && driver.IsLocal()) {
            StartControlling(driver);
        }
    }

    protected virtual void OnTurnOff() {
        bOn = false;
        for (int i = 0; i < turnOnGameObjects.Length; i++) {
            if (turnOnGameObjects[i]) {
                turnOnGameObjects[i].SetActive(false);
            }
        }

        PlayerController driver = GetDriverController();
        if (driver && driver.IsLocal()) {
            StopControlling(driver);
        }
    }

    public void TurnOff() {
        if(!bOn || networkObject == null || !networkObject.IsServer()) {
            return;
        }

        // onComplete runs before OnTurnOff, while the state is still on locally.
        networkObject.SendRPC(RPC_CLIENT_SET_ON, true, RPCRecievers.AllBuffered, false);
        onComplete?.Invoke(this);
        OnTurnOff();
    }

    /// <summary>
    /// Clears the callback first, so a reset turns the machine off without reporting completion.
    /// </summary>
    public void ResetMachine() {
        onComplete = null;
        TurnOff();
    }

    private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info) {
        // Only the host may change the state. A repeat of the current state is ignored, which also
        // covers the server receiving its own broadcast.
        if(!info.sender.IsHost) {
            return;
        }

        bool bOn = reader.ReadBoolean();
        if (this.bOn == bOn) {
            return;
        }

        if (bOn) {
            OnTurnOn();
        } else {
            OnTurnOff();
        }
    }

    public bool IsOn() { return bOn;  }
    public int GetSeatLocation() { return seatLocation; }

    protected PlayerController GetDriverController() {
        if (seatInteract) {
            return seatInteract.GetDriverController();
        }
        return null;
    }
}
