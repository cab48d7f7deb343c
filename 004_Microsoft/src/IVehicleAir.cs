/// <summary>
/// Marker for air vehicles.
/// </summary>
public interface IVehicleAir : IVehicle
{
}
