/*
 * Ties a plane's movement, input, effects and sound components together, and turns its engine on
 * or off as the driver seat is filled or emptied. Each peer reacts to the driver change itself.
 * The server also broadcasts the resulting engine state, which clients apply without sending it
 * on. Component references are fetched in NetworkStart and exposed through getters for the other
 * plane components.
 */
using Facepunch.Steamworks;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(WorldDynamicObject))]
[RequireComponent(typeof(PlayerPlaneInput))]
[RequireComponent(typeof(Platform))]
[RequireComponent(typeof(ActionEnterExitInteract))]
public class PlayerPlane : PlayerVehicleAir
{
    private byte RPC_CLIENT_ENGINE_STATE;
    private PlayerPlaneMovement playerPlaneMovement = null;
    private PlayerPlaneInput playerPlaneInput = null;
    private PlayerPlaneEffects playerPlaneEffects = null;
    private PlayerPlaneSound playerPlaneSound = null;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        playerPlaneMovement = GetComponent<PlayerPlaneMovement>();
        playerPlaneInput = GetComponent<PlayerPlaneInput>();
        playerPlaneEffects = GetComponent<PlayerPlaneEffects>();
        playerPlaneSound = GetComponent<PlayerPlaneSound>();
    }

    protected override void Reset()
    {
        base.Reset();

        // Adds any missing companion components when this component is reset in the editor, so a
        // new plane gets movement, sound, effects and transform sync.
        if (!GetComponent<PlayerPlaneSound>())
            this.gameObject.AddComponent<PlayerPlaneSound>();

        if (!GetComponent<PlayerPlaneMovement>())
            this.gameObject.AddComponent<PlayerPlaneMovement>();

        if (!GetComponent<PlayerPlaneEffects>())
            this.gameObject.AddComponent<PlayerPlaneEffects>();

        if (!GetComponent<HawkTransformSync>())
        {
            this.gameObject.AddComponent<HawkTransformSync>();
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_ENGINE_STATE = networkObject.RegisterRPC(ClientEngineState);
    }

    protected override void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        base.OnPlayerDriverChanged(actionInteract, previousDriver, currentDriver);

        // Any non-null driver turns the engine on; an empty seat turns it off.
        if (currentDriver)
        {
            TurnEngineOn();
        }
        else
        {
            TurnEngineOff();
        }
    }

    public void TurnEngineOn()
    {
        if (networkObject == null)
            return;

        if (playerPlaneSound)
            playerPlaneSound.TurnEngineOn();

        // Only the server broadcasts, so a client reaching here from ClientEngineState does not
        // echo the state back.
        if (networkObject.IsServer())
            networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, RPCRecievers.All, true);

        // Runs on the server and on clients alike, so each peer enables the vehicle locally as
        // well as playing the sound.
        SetVehicleEnabled(true, true);
    }

    public void TurnEngineOff()
    {
        if (networkObject == null)
            return;

        if (playerPlaneSound)
            playerPlaneSound.TurnEngineOff();

        if (networkObject.IsServer())
            networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, RPCRecievers.All, false);

        SetVehicleEnabled(false, true);
    }

    protected override void OnVehicleDestroyed()
    {
        base.OnVehicleDestroyed();
    }


    private void ClientEngineState(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied the state before broadcasting to All, so it ignores its own
        // message.
        if (networkObject.IsServer())
            return;

        // The single boolean is the value written by TurnEngineOn or TurnEngineOff.
        if (reader.ReadBoolean())
        {
            TurnEngineOn();
        }
        else
        {
            TurnEngineOff();
        }
    }

    public PlayerPlaneEffects GetPlayerPlaneEffects()
    {
        return this.playerPlaneEffects;
    }

    public PlayerPlaneInput GetPlayerPlaneInput()
    {
        return this.playerPlaneInput;
    }

    public PlayerPlaneSound GetPlayerPlaneSound()
    {
        return this.playerPlaneSound;
    }
}
