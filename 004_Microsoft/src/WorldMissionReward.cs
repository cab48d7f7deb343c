/*
 * Grants rewards to local players when the parent mission completes. rewardDatas are granted on
 * every completion, and rewardDatasOnlyOnce only when bPreviousCompleted is false, which means on
 * the first completion.
 */
using System.Collections.Generic;
using UnityEngine;

public class WorldMissionReward : WorldMissionComponent
{
    [SerializeField] private RewardData[] rewardDatas;
    [SerializeField] private RewardData[] rewardDatasOnlyOnce;

    protected override void OnMissionCompleted(WorldMission worldMission, bool bPreviousCompleted)
    {
        base.OnMissionCompleted(worldMission, bPreviousCompleted);
        Reward(rewardDatas);
        if (!bPreviousCompleted)
        {
            Reward(rewardDatasOnlyOnce);
        }
    }

    private void Reward(RewardData[] rewards)
    {
        if (rewards != null)
        {
            List<PlayerController> playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
            for (int i = 0; i < playerControllers.Count; i++)
            {
                // Non-local controllers receive nothing from this path.
                if (playerControllers[i].IsLocal())
                {
                    for (int j = 0; j < rewards.Length; j++)
                    {
                        // Entries that don't implement IRewardLocal are skipped silently.
                        IRewardLocal rewardLocal = rewards[j] as IRewardLocal;
                        rewardLocal?.RewardLocal(playerControllers[i]);
                    }
                }
            }
        }
    }
}
