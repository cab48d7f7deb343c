/*
 * Rewards a fixed amount of money. Reward sends it to the reward manager as a Money reward, with
 * the amount as the only argument. RewardLocal passes the same amount to the local player's
 * employment component. It never counts as already unlocked, so it can be given again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "RewardMoney", menuName = "ScriptableObjects/Rewards/RewardMoney", order = 1)]
public class RewardMoneyData : RewardData, IRewardLocal
{
    [SerializeField]
    private int money = 100;

    public override void Reward(IList<PlayerController> playerControllers)
    {
        RewardInternal(playerControllers);
    }

    protected override void RewardInternal(IList<PlayerController> playerControllers, params object[] args)
    {
        RewardManagerInstance.Instance?.ServerReward(playerControllers, RewardType.Money, new object[] { money });
    }

    public int GetMoney()
    {
        return money;
    }

    public void RewardLocal(PlayerController localPlayerController)
    {
        // Does nothing when the player has no employment component.
        PlayerControllerEmployment playerControllerEmployment = localPlayerController.GetPlayerControllerEmployment();
        if (playerControllerEmployment)
        {
            playerControllerEmployment.UpdateMoney(GetMoney());
        }
    }

    public bool IsRewardAlreadyUnlocked(PlayerController localPlayerController)
    {
        return false;
    }
}
