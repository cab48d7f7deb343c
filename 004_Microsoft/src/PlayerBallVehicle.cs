/*
 * The ball vehicle is enabled exactly while it has a driver, since the driver reference is passed
 * as the enable flag whenever the driver changes.
 */
using UnityEngine;
using HawkNetworking;

[RequireComponent(typeof(PlayerBallMovement))]
[RequireComponent(typeof(PlayerBallInput))]
[RequireComponent(typeof(PlayerBallSound))]
public class PlayerBallVehicle : PlayerVehicleLand
{
    protected override void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        base.OnPlayerDriverChanged(actionInteract, previousDriver, currentDriver);

        SetVehicleEnabled(currentDriver, false, false);
    }
}
