/*
 * A burger dispenser that keeps at most one mission prefab and gives reward clothes to the players
 * on a completed job. It also blocks new dispensing while a job is running.
 */
using System;
using UnityEngine;

public class BurgerJobDispensor : JobDispensor<BurgerJobMission>
{
    [SerializeField] private RewardClothesData rewardClothesData;

    public override void OnServerJobCompleted(JobMission job)
    {
        base.OnServerJobCompleted(job);

        rewardClothesData?.Reward(job.GetControllersOnJob());
    }

    protected override void OnValidate()
    {
        base.OnValidate();

        if (jobMissionPrefabs != null && jobMissionPrefabs.Length > 1)
        {
            Array.Resize(ref jobMissionPrefabs, 1);
        }
    }

    public override void OnServerJobStarted(JobMission job)
    {
        base.OnServerJobStarted(job);

        // Cleared again in OnServerJobFinished, so this dispenser runs one burger job at a time.
        SetServerAllowedDispenseJob(this, false);
    }

    public override void OnServerJobFinished(JobMission job)
    {
        base.OnServerJobFinished(job);

        SetServerAllowedDispenseJob(this, true);
    }
}
