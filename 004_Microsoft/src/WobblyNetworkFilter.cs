/// <summary>
/// Network filter categories, where Game is 0 and so the default value.
/// </summary>
public enum WobblyNetworkFilter
{
    Game,
    Arcade
}
