using UnityEngine;

/// <summary>
/// Holds logic for the mounted tray control on the truck.
/// </summary>
public class PlayerVehicleTrailerControlGeneral : PlayerVehicleTrailerControl
{
    /// <summary>
    /// Adds no controls. The driver only gets the detach hint from the base class.
    /// </summary>
    protected override void OnStartControling(PlayerController driverController)
    {
    }

    protected override void OnStopControling(PlayerController driverController)
    {
    }
}
