/// <summary>
/// Callback that is told the new enabled state of a player vehicle.
/// </summary>
public interface IPlayerVehicleEnableChanged
{
	void OnVehicleEnabledChanged(bool bVehicleEnabled);
}
