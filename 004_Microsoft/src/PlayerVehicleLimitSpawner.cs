/// <summary>
/// A limit spawner for PlayerVehicle that adds no code of its own.
/// </summary>
public class PlayerVehicleLimitSpawner : TypeObjectLimitSpawner<PlayerVehicle>
{
}
