/// <summary>
/// A single hook that reapplies a vehicle's previous velocity.
/// </summary>
public interface IVehicleMovement
{
	void ApplyPreviousVelocity();
}
