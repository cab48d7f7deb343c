/// <summary>
/// Marker for land vehicles.
/// </summary>
public interface IVehicleLand : IVehicle
{
}
