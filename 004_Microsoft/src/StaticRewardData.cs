/*
 * Asset that groups the counter and pet reward data behind getters. Awake shuffles the snowman
 * rewards once per load, so the order in which their Unlock hands them out varies; the candy cane
 * list is not shuffled here.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "StaticRewardData", menuName = "ScriptableObjects/Data/StaticRewardData", order = 1)]
public class StaticRewardData : ScriptableObject
{
    [SerializeField] private SpecialCounterRewardData snowmanCounterRewardData;
    [SerializeField] private SpecialCounterRewardData candyCanesCounterRewardData;
    [SerializeField] private RewardPetData toxicWasteMonsterPetReward;

    private void Awake()
    {
        // The null check lets the asset load with no snowman data assigned.
        if (snowmanCounterRewardData)
        {
            snowmanCounterRewardData.Shuffle();
        }
    }

    public SpecialCounterRewardData GetSnowmanCounterRewardData()
    {
        return snowmanCounterRewardData;
    }

    public SpecialCounterRewardData GetCandyCanesCounterRewardData()
    {
        return candyCanesCounterRewardData;
    }

    public RewardPetData GetToxicWasteMonsterPetRewardData()
    {
        return toxicWasteMonsterPetReward;
    }
}
