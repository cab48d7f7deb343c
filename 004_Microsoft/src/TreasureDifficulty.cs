/// <summary>
/// Treasure difficulty levels in rising order from Easy as 0 to Hard as 2.
/// </summary>
public enum TreasureDifficulty
{
    Easy,
    Medium,
    Hard
}
