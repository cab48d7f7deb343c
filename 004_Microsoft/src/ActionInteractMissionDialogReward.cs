/*
 * Adds local rewards to the camera dialog: once the dialog has finished and the camera is back on
 * the player, each local reward in the list is granted to a local player.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

public class ActionInteractMissionDialogReward : ActionInteractMissionDialogCamera
{
    [SerializeField] private RewardData[] rewardDatas;

    protected override IEnumerator OnPostPlayedDialog(PlayerController playerController)
    {
        // The base hook runs first, so the camera returns to the player before any reward is
        // granted.
        yield return base.OnPostPlayedDialog(playerController);
        
        // Local rewards
        if (playerController.IsLocal()) {
            // Null slots and entries that are not IRewardLocal are skipped.
            for (int i = 0; i < rewardDatas.Length; i++) {
                if (rewardDatas[i]) {
                    IRewardLocal rewardLocal = rewardDatas[i] as IRewardLocal;
                    if (rewardLocal!= null)
                        rewardLocal.RewardLocal(playerController);
                }
            }
        }
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (!base.IsAvaliableToEnter(playerController))
            return false;

        // Offered only to a local player with at least one reward still locked; a non-local
        // player, or a list whose rewards are all unlocked, gets false.
        if (playerController.IsLocal()) {
            for (int i = 0; i < rewardDatas.Length; i++) {
                if (rewardDatas[i]) {
                    IRewardLocal rewardLocal = rewardDatas[i] as IRewardLocal;
                    if (rewardLocal!= null) {
                        if (!rewardLocal.IsRewardAlreadyUnlocked(playerController)) {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }
}
