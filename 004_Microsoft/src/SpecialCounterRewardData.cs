/*
 * Reward list for a special counter, where each Unlock gives the player the first local reward, in
 * the current list order, that they do not already have. Once every reward is owned, it pays out
 * money instead. Shuffle reorders the list in place.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "SpecialCounterRewardData", menuName = "ScriptableObjects/Data/SpecialCounterRewardData", order = 1)]
public class SpecialCounterRewardData : ScriptableObject
{
    [SerializeField] private RewardData[] rewards;

    [SerializeField] private int moneyWhenNoReward = 10;

    public void Shuffle()
    {
        if (rewards != null && rewards.Length > 1)
        {
            for (int i = 0; i < rewards.Length; i++)
            {
                // Range with ints excludes the upper bound, so rnd lies between 0 and Length-1,
                // and each index is swapped with one random position.
                int rnd = UnityEngine.Random.Range(0, rewards.Length);
                RewardData temp = rewards[i];
                rewards[i] = rewards[rnd];
                rewards[rnd] = temp;
            }
        }
    }

    public void Unlock(PlayerController playerController)
    {
        if (rewards != null && rewards.Length > 0)
        {
            for (int i = 0; i < rewards.Length; i++)
            {
                RewardData rewardData = rewards[i];
                if (rewardData != null)
                {
                    if (rewardData is IRewardLocal rewardLocal)
                    {
                        if (!rewardLocal.IsRewardAlreadyUnlocked(playerController))
                        {
                            rewardLocal.RewardLocal(playerController);
                            // Only one reward is granted per call, and later entries wait for
                            // later calls.
                            return;
                        }
                    }
                }
            }
        }

        // Reached when the list is null or empty, or when every IRewardLocal entry is already
        // unlocked; entries that are not local never count.
        PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
        if (playerControllerEmployment)
        {
            playerControllerEmployment.UpdateMoney(moneyWhenNoReward);
        }
    }
}
