/*
 * Unlocks a configured achievement for the player on the client, after the base client
 * job-completed handling has run.
 */
using UnityEngine;

public class JobMissionAchievement : JobMissionComponent
{
    [Tooltip("The achievement when completed the job"), SerializeField]
    private WobblyAchievement completeAchievement;

    protected override void OnClientJobCompleted(PlayerController playerController)
    {
        base.OnClientJobCompleted(playerController);
        AchievementManager.Instance.UnlockAchievement(completeAchievement, playerController);
    }
}
