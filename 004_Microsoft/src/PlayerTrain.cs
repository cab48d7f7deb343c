/*
 * Keeps a train's engine and horn state in step across the network and drives its sounds. The
 * server decides the engine state when the driver changes, applies it locally, then sends an RPC
 * so other peers apply the same state through ClientEngineState. The locomotive's sound component
 * and those of the carts present at Awake are gathered into one list. That list receives engine
 * on/off and every speed update from PlayerTrainMovement. Horn changes are broadcast and played
 * only by the locomotive's own sound component.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerTrainInput))]
[RequireComponent(typeof(PlayerTrainMovement))]
[RequireComponent(typeof(PlayerTrainConnector))]
[RequireComponent(typeof(PlayerTrainSound))]
public  class PlayerTrain : PlayerVehicleLand
{
    private byte RPC_CLIENT_ENGINE_STATE;
    private byte RPC_CLIENT_HORN_STATE;

    /// <summary>
    /// Built only in Awake, with the locomotive's sound first and then each cart's, so carts added
    /// later get no engine or speed updates.
    /// </summary>
    private List<PlayerTrainSound> playerTrainSounds = new List<PlayerTrainSound>();

    private PlayerTrainMovement trainMovement;
    private PlayerTrainSound trainSound;

    private bool bEngineOn;
    private bool bHorn;

    protected override void Awake()
    {
        base.Awake();

        trainMovement = GetComponent<PlayerTrainMovement>();
        trainSound = GetComponent<PlayerTrainSound>();
        if (trainSound)
        {
            playerTrainSounds.Add(trainSound);
        }

        if (trainMovement)
        {
            var trainCarts = trainMovement.GetTrainCarts();
            foreach (var trainCart in trainCarts)
            {
                if (trainCart)
                {
                    var carPlayerSound = trainCart.transform.GetComponent<PlayerTrainSound>();
                    if (carPlayerSound)
                    {
                        playerTrainSounds.Add(carPlayerSound);
                    }
                }
            }

            trainMovement.onCurrentSpeedUpdated += OnEngineSpeedUpdated;
        }

        if (worldDynamicObject)
        {
            worldDynamicObject.SetMoveSceneOnChunkChanged(false);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ENGINE_STATE = networkObject.RegisterRPC(ClientEngineState);
        RPC_CLIENT_HORN_STATE = networkObject.RegisterRPC(ClientHornState);
    }

    public void TurnEngineOn()
    {
        if (bEngineOn || networkObject == null)
            return;

        // Clients stop here, so the engine state only changes on the server and reaches them
        // through the RPC.
        if (!networkObject.IsServer())
            return;

        TurnEngineOn_Internal();
        if (networkObject.IsServer())
        {
            // The server has already applied the state above, so the RPC goes only to the other
            // peers.
            networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, RPCRecievers.Others, true);
        }

        SetVehicleEnabled(true, true, false);
    }

    public void TurnEngineOff()
    {
        if (!bEngineOn || networkObject == null)
            return;

        if (!networkObject.IsServer())
            return;

        TurnEngineOff_Internal();
        if (networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, RPCRecievers.Others, false);
        }

        SetVehicleEnabled(false, true, false);
    }

    private void TurnEngineOn_Internal()
    {
        bEngineOn = true;

        foreach (var playerSound in playerTrainSounds)
        {
            if (playerSound)
            {
                playerSound.TurnEngineOn();
            }
        }
    }

    private void TurnEngineOff_Internal()
    {
        // Returns early when already off, so an off RPC reaching a client that is already off
        // changes nothing.
        if (!bEngineOn || networkObject == null)
            return;

        // Horn returns early on clients, so only the server resets the horn here.
        Horn(false);

        bEngineOn = false;

        foreach (var playerSound in playerTrainSounds)
        {
            if (playerSound)
            {
                playerSound.TurnEngineOff(false);
            }
        }
    }

    public void Horn(bool bHorn)
    {
        if (networkObject == null || !networkObject.IsServer() || this.bHorn == bHorn)
            return;

        this.bHorn = bHorn;
        // Sent to all receivers, the server included, so the sound plays in ClientHornState rather
        // than here.
        networkObject.SendRPC(RPC_CLIENT_HORN_STATE, RPCRecievers.All, bHorn);
    }

    private void OnEngineSpeedUpdated(float currentSpeed)
    {
        foreach (var playerSound in playerTrainSounds)
        {
            if (playerSound)
            {
                playerSound.SetCurrentSpeed(currentSpeed);
            }
        }
    }

    protected override void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        base.OnPlayerDriverChanged(actionInteract, previousDriver, currentDriver);

        if (networkObject != null && networkObject.IsServer())
        {
            var trainAi = GetComponent<PlayerTrainAi>();
            // An enabled PlayerTrainAi keeps control of the engine; otherwise a new driver starts
            // it and no driver stops it.
            if (trainAi == null || trainAi.enabled == false)
            {
                if (currentDriver)
                {
                    TurnEngineOn();
                }
                else
                {
                    TurnEngineOff();
                }
            }
        }
    }

    private void ClientEngineState(HawkNetReader reader, HawkRPCInfo info)
    {
        // Applies the state without the server-only guards in TurnEngineOn and TurnEngineOff, so
        // clients update bEngineOn and their sounds directly.
        var bOn = reader.ReadBoolean();
        if (bOn)
        {
            TurnEngineOn_Internal();
        }
        else
        {
            TurnEngineOff_Internal();
        }
    }

    private void ClientHornState(HawkNetReader reader, HawkRPCInfo info)
    {
        var bHorn = reader.ReadBoolean();
        // Only the locomotive's sound plays the horn, not the cart sounds in playerTrainSounds.
        if (trainSound)
        {
            trainSound.Horn(bHorn);
        }
    }
    

    public PlayerTrainMovement GetPlayerTrainMovement()
    {
        return trainMovement;
    }
    
}
