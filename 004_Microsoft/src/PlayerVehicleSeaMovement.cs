/// <summary>
/// Base for sea vehicle movement, adding nothing to PlayerVehicleMovement.
/// </summary>
public class PlayerVehicleSeaMovement : PlayerVehicleMovement
{
}
