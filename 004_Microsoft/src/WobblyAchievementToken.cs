/// <summary>
/// Bundles a player controller, an achievement, and a flag that tells whether to unlock it.
/// </summary>
public struct WobblyAchievementToken
{
    public PlayerController playerController;
    public bool bUnlock;
    public WobblyAchievement achievement;
}
