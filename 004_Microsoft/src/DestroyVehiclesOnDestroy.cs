/// <summary>
/// Tracks PlayerVehicle components in the trigger and destroys them along with it.
/// </summary>
public class DestroyVehiclesOnDestroy : DestroyTypeOnDestroy<PlayerVehicle>
{
}
