/// <summary>
/// Marker for sea vehicles.
/// </summary>
public interface IVehicleSea : IVehicle
{
}
