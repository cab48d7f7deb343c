/*
 * Switches the bumper boat's engine with driver presence: a driver arriving turns it on and losing
 * the driver turns it off. bEngineOn makes each transition happen once, replicating the vehicle's
 * enabled state and raising onEngineOn or onEngineOff for PlayerBumperBoatMovement to attach or
 * detach its steering drive.
 */
using System;

using UnityEngine;

[RequireComponent(typeof(PlayerBumperBoatMovement))]
[RequireComponent(typeof(PlayerBumperBoatInput))]
public class PlayerBumperBoat : PlayerVehicleSea
{
    /// <summary>
    /// Raised only on a real off-to-on transition, never on repeated calls.
    /// </summary>
    public Action onEngineOn;

    public Action onEngineOff;

    private bool bEngineOn;

    protected override void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        base.OnPlayerDriverChanged(actionInteract, previousDriver, currentDriver);

        // Unity's bool conversion treats a missing or destroyed driver as no driver.
        if (currentDriver)
        {
            TurnEngineOn();
        }
        else
        {
            TurnEngineOff();
        }
    }

    private void TurnEngineOn()
    {
        if (bEngineOn)
        {
            return;
        }
        bEngineOn = true;

        SetVehicleEnabled(bEnabled: true, bServerReplicate: true, bForced: false);
        onEngineOn?.Invoke();
    }

    private void TurnEngineOff()
    {
        if (!bEngineOn)
        {
            return;
        }
        bEngineOn = false;

        SetVehicleEnabled(bEnabled: false, bServerReplicate: true, bForced: false);
        onEngineOff?.Invoke();
    }
}
