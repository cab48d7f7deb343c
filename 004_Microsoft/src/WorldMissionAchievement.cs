/*
 * Unlocks the configured achievement for each player visited by IterateLocalPlayerControllers when
 * the parent mission completes, including repeat completions, since bPreviousCompleted is not
 * checked.
 */
using UnityEngine;

public class WorldMissionAchievement : WorldMissionComponent
{
    [SerializeField] private WobblyAchievement achievement;

    protected override void OnMissionCompleted(WorldMission worldMission, bool bPreviousCompleted)
    {
        base.OnMissionCompleted(worldMission, bPreviousCompleted);

        UnitySingleton<GameInstance>.Instance.IterateLocalPlayerControllers(playerController =>
        {
            AchievementManager.Instance.UnlockAchievement(achievement, playerController); 
        });
    }
}
