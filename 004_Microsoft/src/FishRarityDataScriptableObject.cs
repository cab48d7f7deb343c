/*
 * Maps each fish rarity to the background and foreground colours for its UI, stored as an editable
 * array on an asset and looked up by rarity.
 */
using UnityEngine;

[System.Serializable]
public class FishRarityData
{
    public FishCatchableRarity catchableRarity;
    public Color backgroundUIColor;
    public Color forgroundUIColor;
}

[CreateAssetMenu(fileName = "FishRarityDataScriptableObject", menuName = "ScriptableObjects/Job/Fishing/FishRarityDataScriptableObject", order = 1)]
public class FishRarityDataScriptableObject : ScriptableObject
{
    [SerializeField]
    private FishRarityData[] fishRarityDatas = default;

    /// <summary>
    /// Scans linearly and returns the first entry whose rarity matches, so with duplicates the
    /// earlier entry wins. Returns null when the array is unset or no entry matches.
    /// </summary>
    public FishRarityData GetFishRarityData(FishCatchableRarity catchableRarity)
    {
        if(fishRarityDatas != null)
        {
            for(int i = 0; i < fishRarityDatas.Length; i++)
            {
                if(fishRarityDatas[i].catchableRarity == catchableRarity)
                {
                    return fishRarityDatas[i];
                }
            }
        }
        return null;
    }
}
