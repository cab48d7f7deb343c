/// <summary>
/// A vehicle AI instance paired with the time elapsed since it was last active.
/// </summary>
internal struct TrafficManagerVehicle
{
    public PlayerVehicleRoadAI instance;
    public float timeSinceLastActive;
}
