using Steamworks;
using Steamworks.Data;

/// <summary>
/// The achievements of the local players: each unlock is a token for one local player, handed on
/// to the platform (Steam's signed-in user) by the achievement's name.
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, false, "", false, true)]
public class AchievementManager : UnitySingleton<AchievementManager>
{
    public void UnlockAchievement(WobblyAchievement achievement, PlayerController playerController)
    {
        ApplyToken(new WobblyAchievementToken { playerController = playerController, bUnlock = true, achievement = achievement });
    }

    private void ApplyToken(WobblyAchievementToken token)
    {
        if (token.achievement == WobblyAchievement.NONE || !token.playerController || !token.playerController.IsLocal() || !SteamClient.IsValid)
        {
            return;
        }

        var achievement = new Achievement(token.achievement.ToString());
        if (token.bUnlock)
        {
            achievement.Trigger();
        }
        else
        {
            achievement.Clear();
        }
    }
}
