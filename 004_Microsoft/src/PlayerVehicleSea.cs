/// <summary>
/// Marks a PlayerVehicle as sea-going through IVehicleSea, adding no members.
/// </summary>
public class PlayerVehicleSea : PlayerVehicle, IVehicleSea, IVehicle
{
}
