/// <summary>
/// Tracked player stats, where None is 0 and the default value.
/// </summary>
public enum WobblyPlayerStat
{
    None,
    SnowmanDestroyed,
    ToxicWasteBarrelsFed,
    CandyCanes
}
