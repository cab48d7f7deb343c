/*
 * Hoverboard vehicle that enables itself whenever it has a driver and disables itself when none is
 * present, and reports false from IsPlayerNonMoveable for IHandJointOverride.
 */
using UnityEngine;

[RequireComponent(typeof(PlayerHoverboardInput))]
[RequireComponent(typeof(PlayerHoverboardMovement))]
public class PlayerHoverboard : PlayerVehicleLand, IHandJointOverride
{
    protected override void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        base.OnPlayerDriverChanged(actionInteract, previousDriver, currentDriver);

        if (currentDriver)
        {
            SetVehicleEnabled(true);
        }
        else
        {
            SetVehicleEnabled(false);
        }
    }

    public bool IsPlayerNonMoveable()
    {
        return false;
    }
}
