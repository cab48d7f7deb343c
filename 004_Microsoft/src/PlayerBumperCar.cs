/*
 * Bumper car vehicle that starts its engine when a driver gets in and stops it when the driver
 * leaves, switching the vehicle and its engine sound together. The bEngineOn flag makes repeated
 * calls harmless, and PlayerBumperCarMovement reads it through IsEngineOn to decide whether to
 * send speed updates.
 */
using UnityEngine;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerBumperCarMovement))]
[RequireComponent(typeof(PlayerBumperCarInput))]
[RequireComponent(typeof(PlayerBumperCarSound))]
public class PlayerBumperCar : PlayerVehicle
{
    private PlayerBumperCarSound bumperSound;
    private bool bEngineOn;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        bumperSound = GetComponent<PlayerBumperCarSound>();
    }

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

    public void TurnEngineOn()
    {
        if (bEngineOn)
        {
            return;
        }

        bEngineOn = true;
        SetVehicleEnabled(true, true, false);

        // The sound component is optional; the engine state still changes without it.
        if (bumperSound)
        {
            bumperSound.TurnEngineOn();
        }
    }

    public void TurnEngineOff()
    {
        if (!bEngineOn)
        {
            return;
        }

        bEngineOn = false;
        SetVehicleEnabled(false, true, false);

        if (bumperSound)
        {
            bumperSound.TurnEngineOff();
        }
    }

    public bool IsEngineOn()
    {
        return bEngineOn;
    }
}
