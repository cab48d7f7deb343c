/// <summary>
/// Marker for anything that counts as a vehicle; its presence alone carries meaning.
/// </summary>
public interface IVehicle
{
}
