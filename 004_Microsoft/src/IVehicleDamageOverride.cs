/// <summary>
/// Supplies a vehicle damage override as a 16-bit short.
/// </summary>
public interface IVehicleDamageOverride
{
	short GetVehicleDamageOverride();
}
