using System.Collections.Generic;

/// <summary>
/// The achievements of the local players: each unlock is a token for one local player, and each
/// local player (by local id, so across their controllers) keeps their own set of unlocked
/// achievements.
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, false, "", false, true)]
public class AchievementManager : UnitySingleton<AchievementManager>
{
    private readonly Dictionary<int, HashSet<WobblyAchievement>> unlockedAchievements = new Dictionary<int, HashSet<WobblyAchievement>>();

    public void UnlockAchievement(WobblyAchievement achievement, PlayerController playerController)
    {
        ApplyToken(new WobblyAchievementToken { playerController = playerController, bUnlock = true, achievement = achievement });
    }

    private void ApplyToken(WobblyAchievementToken token)
    {
        if (token.achievement == WobblyAchievement.NONE || !token.playerController || !token.playerController.IsLocal())
        {
            return;
        }

        int localPlayerid = token.playerController.GetLocalPlayerid();
        if (!unlockedAchievements.TryGetValue(localPlayerid, out HashSet<WobblyAchievement> unlocked))
        {
            unlocked = new HashSet<WobblyAchievement>();
            unlockedAchievements.Add(localPlayerid, unlocked);
        }

        if (token.bUnlock)
        {
            unlocked.Add(token.achievement);
        }
        else
        {
            unlocked.Remove(token.achievement);
        }
    }
}
