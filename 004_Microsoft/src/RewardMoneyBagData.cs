/*
 * Rewards a money bag worth money. Reward splits the player list into one call per player, each
 * placed above that player. The positioned overload fills in a rotation, and RewardInternal
 * prepends the amount before handing everything to the reward manager. RewardLocal only sends a
 * client request. The reward never counts as already unlocked.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "RewardMoneyBag", menuName = "ScriptableObjects/Rewards/RewardMoneyBag", order = 1)]
public class RewardMoneyBagData : RewardData, IRewardLocal
{
    /// <summary>
    /// Skips null players and players without a transform. Example: a player at (10, 0, 5) gets a
    /// bag at (10, 2, 5).
    /// </summary>
    public override void Reward(IList<PlayerController> playerControllers)
    {
        foreach(PlayerController playerController in playerControllers)
        {
            if (playerController)
            {
                Transform playerTransform = playerController.GetPlayerTransform();
                if (playerTransform)
                {
                    Reward(new PlayerController[] { playerController }, playerTransform.position + Vector3.up * 2);
                }
            }
        }
    }

    /// <summary>
    /// A null rotation becomes Quaternion.identity, so args always carry the position followed by
    /// the rotation.
    /// </summary>
    public void Reward(IList<PlayerController> playerControllers, Vector3 position, Quaternion? rotation = null)
    {
        if(rotation != null)
        {
            RewardInternal(playerControllers, position, rotation.Value);
        }
        else
        {
            RewardInternal(playerControllers, position, Quaternion.identity);
        }
    }

    public void RewardLocal(PlayerController localPlayerController)
    {
        RewardManagerInstance.Instance?.ClientRequestReward(localPlayerController, this);
    }

    protected override void RewardInternal(IList<PlayerController> playerControllers, params object[] args)
    {
        // Shifts args right by one and puts money first. At the default amount, (position,
        // rotation) becomes (100, position, rotation).
        object[] newArgs = new object[args.Length + 1]; 
        newArgs[0] = money;
        for (int i = 0; i < args.Length; i++)
        {
            newArgs[i + 1] = args[i];
        }
        RewardManagerInstance.Instance?.ServerReward(playerControllers, RewardType.MoneyBag, newArgs);
    }

    public bool IsRewardAlreadyUnlocked(PlayerController localPlayerController)
    {
        return false;
    }

    public int money = 100;
}
