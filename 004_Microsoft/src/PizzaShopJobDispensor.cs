/*
 * Pizza dispensor that serves a separate UFO delivery job in place of the queue while the time of
 * day is from 270 to 280 and no UFO job is running. The running state comes from matching asset
 * ids in the start and finish callbacks, and every completed job rewards its players with clothes.
 */
using UnityEngine;

public class PizzaShopJobDispensor : JobDispensor<PizzaDeliveryJobMission>
{
    [SerializeField]
    private RewardClothesData rewardClothesData;

    [SerializeField]
    private PizzaDeliveryJobMission ufoDeliveryJobMission;

    private bool bUFOJobIsActive;

    protected override PizzaDeliveryJobMission GetNextAvaliableJobPrefab(bool bPop = true)
    {
        DayNightCycle dayNight = DayNightCycle.Instance;
        if (dayNight)
        {
            float time = dayNight.GetTimeOfDay();

            if(time >= 270.0f && time <= 280.0f && !bUFOJobIsActive)
            {
                // Returned without touching the queue, so the rotation is unchanged and bPop has
                // no effect here.
                return ufoDeliveryJobMission;
            }
        }

        return base.GetNextAvaliableJobPrefab(bPop);
    }

    public override void OnServerJobStarted(JobMission job)
    {
        base.OnServerJobStarted(job);

        if(ufoDeliveryJobMission && job.GetAssetId() == ufoDeliveryJobMission.GetAssetId())
        {
            bUFOJobIsActive = true;
        }
    }

    public override void OnServerJobCompleted(JobMission job)
    {
        base.OnServerJobCompleted(job);

        rewardClothesData?.Reward(job.GetControllersOnJob());
    }

    public override void OnServerJobFinished(JobMission job)
    {
        base.OnServerJobFinished(job);

        if (ufoDeliveryJobMission && job.GetAssetId() == ufoDeliveryJobMission.GetAssetId())
        {
            bUFOJobIsActive = false;
        }
    }
}
