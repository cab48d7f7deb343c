/*
 * Grants present-collection rewards by completion percentage. Each entry pairs a 0–100 threshold
 * with reward assets, and CheckUnlock unlocks every entry whose threshold the given percentage has
 * reached, plus an achievement at 100.
 */
using UnityEngine;

[System.Serializable]
public struct PresentRewardDataScriptableObjectData
{
    [Range(0, 100)]
    public float completePercentage;

    [SerializeField] private RewardData[] rewards;

    /// <summary>
    /// Only rewards that implement IRewardLocal are granted; other rewards are logged as errors,
    /// and null slots are skipped.
    /// </summary>
    public void Unlock(PlayerController controller)
    {
        foreach (RewardData data in rewards)
        {
            if (data)
            {
                if (data is IRewardLocal rewardLocal)
                {
                    rewardLocal.RewardLocal(controller);
                }
                else
                {
                    Debug.LogError("Can't unlock reward as it is not local " + data.name);
                }
            }
        }
    }
}

[CreateAssetMenu(fileName = "PresentRewardDataScriptableObject", menuName = "ScriptableObjects/Data/PresentRewardDataScriptableObject", order = 1)]
public class PresentRewardDataScriptableObject : ScriptableObject
{
    [SerializeField] private PresentRewardDataScriptableObjectData[] presentRewards;
    [SerializeField] private WobblyAchievement allPresentsAchievement;

    public void CheckUnlock(float completePercentage, PlayerController controller)
    {
        if (!controller)
        {
            return;
        }

        // Every met threshold is unlocked on each call, not only the newly crossed ones; for
        // example, 60 with thresholds of 25, 50 and 75 unlocks the first two entries.
        foreach (PresentRewardDataScriptableObjectData presentReward in presentRewards)
        {
            if(completePercentage >= presentReward.completePercentage)
            {
                presentReward.Unlock(controller);
            }
        }

        if (completePercentage >= 100)
        {
            // Setting the achievement to NONE turns it off.
            if(allPresentsAchievement != WobblyAchievement.NONE)
            {
                AchievementManager.Instance.UnlockAchievement(allPresentsAchievement, controller);
            }
        }
    }
}
