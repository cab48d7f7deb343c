using System;
using System.Collections.Generic;

/// <summary>
/// Registry of the achievements unlocked by the local players. Unlocking is only done for a
/// local player; each achievement is unlocked once and reported through onAchievementUnlocked.
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, false, "", false, true)]
public class AchievementManager : UnitySingleton<AchievementManager>
{
    public Action<WobblyAchievement, PlayerController> onAchievementUnlocked;

    private readonly HashSet<WobblyAchievement> unlockedAchievements = new HashSet<WobblyAchievement>();

    public void UnlockAchievement(WobblyAchievement achievement, PlayerController playerController)
    {
        if (achievement == WobblyAchievement.NONE || !playerController || !playerController.IsLocal())
        {
            return;
        }

        if (unlockedAchievements.Add(achievement))
        {
            onAchievementUnlocked?.Invoke(achievement, playerController);
        }
    }

    public bool IsAchievementUnlocked(WobblyAchievement achievement)
    {
        return unlockedAchievements.Contains(achievement);
    }
}
