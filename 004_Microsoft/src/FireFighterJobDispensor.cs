/*
 * Passes the controllers on a completed firefighter job to the reward clothes data, when one is
 * assigned.
 */
using UnityEngine;

public class FireFighterJobDispensor : JobDispensor<FireFighterJobMission>
{
    [SerializeField] private RewardClothesData rewardClothesData;
        
    public override void OnServerJobCompleted(JobMission job)
    {
        base.OnServerJobCompleted(job);

        rewardClothesData?.Reward(job.GetControllersOnJob());
    }
}
