/*
 * Grants the local rewards in the inspector list when a player interacts, and stays available only
 * while at least one of those rewards is still locked for that player. OnValidate keeps the list
 * to IRewardLocal assets or empty slots, so the casts in OnInteract and IsAvaliableToEnter
 * normally succeed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

public class ActionInteractLocalReward : ActionInteract
{
    [SerializeField] private RewardData[] rewardDatas;

    protected override void OnInteract(PlayerController playerController)
    {
        // Null slots and entries that are not IRewardLocal are skipped; the rest are granted in
        // list order.
        for (int i = 0; i < rewardDatas.Length; i++) {
            if (rewardDatas[i]) {
                IRewardLocal rewardLocal = rewardDatas[i] as IRewardLocal;
                if (rewardLocal != null)
                    rewardLocal.RewardLocal(playerController);
            }
        }
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (!base.IsAvaliableToEnter(playerController))
            return false;

        // Returns true at the first local reward not yet unlocked; an empty list, or one whose
        // rewards are all unlocked, falls through to false.
        for (int i = 0; i < rewardDatas.Length; i++) {
            if (rewardDatas[i]) {
                IRewardLocal rewardLocal = rewardDatas[i] as IRewardLocal;
                if (rewardLocal != null) {
                    if (!rewardLocal.IsRewardAlreadyUnlocked(playerController)) {
                        return true;
                    }
                }
            }
        }
        
        return false;
    }
    
    /// <summary>
    /// Rebuilds the array in the editor. Null slots are kept so the inspector size doesn't shrink,
    /// while non-local assets are logged and dropped. Example: [A (local), null, B (not local)]
    /// becomes [A, null].
    /// </summary>
    private void OnValidate()
    {
        List<RewardData> rewards = new List<RewardData>();
        for (int i = 0; i < rewardDatas.Length; i++) {
            if (rewardDatas[i]) {
                if (rewardDatas[i] is IRewardLocal) {
                    rewards.Add(rewardDatas[i]);
                }
                else {
                    Debug.LogError(rewardDatas[i].name + " isn't a local reward");
                }
            }
            else {
                rewards.Add(null);
            }
        }
        rewardDatas = rewards.ToArray();
    }
}
