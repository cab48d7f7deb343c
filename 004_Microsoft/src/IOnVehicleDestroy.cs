/// <summary>
/// Callback that receives the PlayerVehicle that was destroyed.
/// </summary>
public interface IOnVehicleDestroy
{
	void OnVehicleDestroyed(PlayerVehicle playerVehicle);
}
