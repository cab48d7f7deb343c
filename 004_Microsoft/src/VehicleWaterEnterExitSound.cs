/// <summary>
/// The vehicle water enter and exit sound modes, where None is 0 and the default value.
/// </summary>
public enum VehicleWaterEnterExitSound
{
    None,
    Both,
    Enter,
    Exit
}
