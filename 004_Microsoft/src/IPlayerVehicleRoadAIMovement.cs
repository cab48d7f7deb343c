/// <summary>
/// Movement controls for AI road vehicles: feed simulated input, register or remove collision
/// callbacks, set or restore the top speed in MPH, reset, and read the current speed.
/// </summary>
public interface IPlayerVehicleRoadAIMovement
{
	void SimulateVehicleInput(VehicleRoadInput input);

	void AddCollisionEnterCallback(PlayerVehicleMovement.OnVehicleCollisionEnter callback);

	void RemoveCollisionEnterCallback(PlayerVehicleMovement.OnVehicleCollisionEnter callback);

	void SetTopSpeedMPHDefault();

	void SetTopSpeedMPH(float mph);

	void Reset();

	float GetCurrentSpeed();
}
