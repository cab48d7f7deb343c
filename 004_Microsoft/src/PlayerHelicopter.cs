/*
 * Helicopter vehicle that ties its engine state to whether anyone is driving. A driver change
 * calls TurnEngineOn or TurnEngineOff, which update a local flag, raise the matching event and
 * enable or disable the vehicle. On the server they also broadcast the new state through an RPC.
 * Each receiver of that RPC switches the helicopter's engine sound on or off. RegisterRPCs
 * supplies the RPC id, and NetworkStart caches the required sibling components.
 */
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerHelicopterInput))]
[RequireComponent(typeof(PlayerHelicopterMovement))]
[RequireComponent(typeof(PlayerHelicopterSound))]
public class PlayerHelicopter : PlayerVehicleAir
{
    private PlayerHelicopterInput helicopterInput;
    private PlayerHelicopterMovement helicopterMovement;
    private PlayerHelicopterSound helicopterSound;

    /// <summary>
    /// Local engine flag that makes repeated on or off calls do nothing, so events and RPCs fire
    /// once per real change.
    /// </summary>
    private bool bEngineOn = false;
    /// <summary>
    /// Id returned by RegisterRPC; SendRPC uses it to route the engine-state message to
    /// ClientEngineState.
    /// </summary>
    private byte RPC_CLIENT_ENGINE_STATE;

    public System.Action onEngineTurnedOn;
    public System.Action onEngineTurnedOff;

    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_ENGINE_STATE = networkObject.RegisterRPC(ClientEngineState);
    }

    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        helicopterInput = GetComponent<PlayerHelicopterInput>();
        helicopterMovement = GetComponent<PlayerHelicopterMovement>();
        helicopterSound = GetComponent<PlayerHelicopterSound>();
        actionInteract = GetComponent<ActionEnterExitInteract>();
    }

    public void TurnEngineOn()
    {
        // The flag and event are updated on every machine that calls this, but only the server
        // sends the RPC.
        if (bEngineOn) return;
        bEngineOn = true;

        onEngineTurnedOn?.Invoke();

        if (IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, RPCRecievers.All, true);
        }

        SetVehicleEnabled(true, true, false);
    }

    public void TurnEngineOff()
    {
        if (!bEngineOn) return;
        bEngineOn = false;

        onEngineTurnedOff?.Invoke();

        if (IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, RPCRecievers.All, false);
        }

        SetVehicleEnabled(false, true, false);
    }

    /// <summary>
    /// Any driver present turns the engine on and an empty seat turns it off, so leaving the
    /// helicopter always stops the engine.
    /// </summary>
    protected override void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        base.OnPlayerDriverChanged(actionInteract, previousDriver, currentDriver);
        if (currentDriver)
        {
            TurnEngineOn();
        }
        else
        {
            TurnEngineOff();
        }
    }

    protected override void OnVehicleDestroyed()
    {
        base.OnVehicleDestroyed();
        if (helicopterSound) helicopterSound.Cleanup();
    }

    /// <summary>
    /// Reads the single boolean the server sent: true starts the engine sound and false stops it.
    /// </summary>
    private void ClientEngineState(HawkNetReader reader, HawkRPCInfo info)
    {
        if (reader.ReadBoolean())
        {
            helicopterSound?.TurnEngineOn();
        }
        else
        {
            helicopterSound?.TurnEngineOff();
        }
    }

    public PlayerHelicopterMovement GetPlayerHelicopterMovement() { return helicopterMovement; }
    public PlayerHelicopterInput GetPlayerHelicopterInput() { return helicopterInput; }
    public PlayerHelicopterSound GetPlayerHelicopterSound() { return helicopterSound; }
    public bool IsEngineOn() { return bEngineOn; }
}
