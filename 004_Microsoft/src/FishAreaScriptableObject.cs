/*
 * Holds one fishing area's catch table and picks what a cast yields. GetRandomFishCatchable walks
 * the rarities in enum value order and rolls each against RarityPercent. On the first success it
 * asks GetRandomFishCatchable_Internal for a uniformly random catchable of that rarity, read from
 * the lazily built fishSorted buckets. The other getters expose the serialized array, a
 * rarity-grouped listing and display data derived from the serialized fields.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using HawkNetworking;

[ExecuteAlways]
[ExecuteInEditMode]
[CreateAssetMenu(fileName = "FishAreaScriptableObject", menuName = "ScriptableObjects/Job/Fishing/FishAreaScriptableObject", order = 1)]
public class FishAreaScriptableObject : ScriptableObject
{
    /// <summary>
    /// Each rarity is rolled on its own, so these are not shares of one total. A rarity only gets
    /// its roll after every earlier rarity missed. For example, if Junk comes first, a cast returns
    /// Junk 30% of the time, and the next rarity only rolls within the remaining 70%.
    /// </summary>
    private static Dictionary<FishCatchableRarity, float> RarityPercent = new Dictionary<FishCatchableRarity, float>()
    {
        { FishCatchableRarity.Junk, 0.3f },
        { FishCatchableRarity.Common, 0.7f },
        { FishCatchableRarity.Uncommon, 0.5f },
        { FishCatchableRarity.Rare, 0.3f },
        { FishCatchableRarity.Special, 0.5f },
    };

    [SerializeField]
    private LocalizedString titleTextLocalized;
    [SerializeField]
    private Sprite areaIcon;
    [SerializeField]
    [HawkReadOnly]
    private Color uniqueColor;
    [SerializeField]
    [HawkReadOnly]
    private uint uniqueid;

    [SerializeField]
    private FishCatchableScriptableObject[] fishCatchables;

    /// <summary>
    /// Catchables bucketed by rarity. This stays null until the first random pick and is never
    /// rebuilt, so later changes to fishCatchables do not reach random picks.
    /// </summary>
    private Dictionary<FishCatchableRarity, List<FishCatchableScriptableObject>> fishSorted;

    [SerializeField]
    private bool bDisplayInFishingBook = true;

    private void Awake()
    {
        uniqueColor = HawkMathUtils.UniqueIDToColor(uniqueid);
    }

    /// <summary>
    /// Null array entries are skipped. A rarity with no catchables gets no bucket, so the lookup in
    /// GetRandomFishCatchable_Internal returns null for it.
    /// </summary>
    private void GenerateFishSorted()
    {
        if (fishSorted != null)
        {
            return;
        }

        fishSorted = new Dictionary<FishCatchableRarity, List<FishCatchableScriptableObject>>();

        if (fishCatchables != null)
        {
            for (int i = 0; i < fishCatchables.Length; i++)
            {
                var fish = fishCatchables[i];

                if (fish)
                {
                    var rarity = fish.GetRarity();

                    if (fishSorted.TryGetValue(rarity, out var list))
                    {
                        list.Add(fish);
                    }
                    else
                    {
                        fishSorted.Add(rarity, new List<FishCatchableScriptableObject> { fish });
                    }
                }
            }
        }
    }

    /// <summary>
    /// A fresh Random.value in [0,1] is drawn per rarity, and the rarity wins when its chance is at
    /// least the roll. A winning rarity with no catchables passes on to the next one, and null
    /// comes back when every roll misses. Rarities absent from RarityPercent are logged and
    /// skipped.
    /// </summary>
    public FishCatchableScriptableObject GetRandomFishCatchable()
    {
        foreach (FishCatchableRarity rarity in System.Enum.GetValues(typeof(FishCatchableRarity)))
        {
            if (RarityPercent.TryGetValue(rarity, out var rarityChance))
            {
                if (rarityChance == 0f)
                {
                    continue;
                }

                var randomValue = Random.value;

                if (rarityChance >= randomValue)
                {
                    var fish = GetRandomFishCatchable_Internal(rarity);

                    if (!fish)
                    {
                        continue;
                    }

                    return fish;
                }
            }
            else
            {
                Debug.LogError(rarity.ToString() + " doesn't have a RarityPercent");
            }
        }

        return null;
    }

    /// <summary>
    /// Random.Range with int arguments excludes the upper bound, so a bucket of 3 yields index 0, 1
    /// or 2.
    /// </summary>
    private FishCatchableScriptableObject GetRandomFishCatchable_Internal(FishCatchableRarity rarity)
    {
        GenerateFishSorted();

        if (fishSorted.TryGetValue(rarity, out var fishSortList))
        {
            var randomIndex = Random.Range(0, fishSortList.Count);
            return fishSortList[randomIndex];
        }

        return null;
    }

    public int GetFishCatchableIndex(FishCatchableScriptableObject fishCatchable)
    {
        return System.Array.IndexOf(fishCatchables, fishCatchable);
    }

    public FishCatchableScriptableObject GetFishCatchableByIndex(int index)
    {
        if (fishCatchables != null && fishCatchables.Length > index)
        {
            return fishCatchables[index];
        }

        return null;
    }

    /// <summary>
    /// Output is grouped by rarity in enum value order, keeping array order within each group.
    /// Rarities in ignores are left out, and bOnlyFishes keeps only entries whose IsAFish is true.
    /// For example, [Rare A, Common B, Rare C] with Common before Rare gives [B, A, C].
    /// </summary>
    public FishCatchableScriptableObject[] GetSortedCatchables(bool bOnlyFishes = false, params FishCatchableRarity[] ignores)
    {
        var rarityValues = System.Enum.GetValues(typeof(FishCatchableRarity));

        var list = new List<FishCatchableScriptableObject>();

        foreach (FishCatchableRarity rarityValue in rarityValues)
        {
            if (System.Array.IndexOf(ignores, rarityValue) == -1)
            {
                for (int i = 0; i < fishCatchables.Length; i++)
                {
                    if (!bOnlyFishes || fishCatchables[i].IsAFish())
                    {
                        if (fishCatchables[i].GetRarity() == rarityValue)
                        {
                            list.Add(fishCatchables[i]);
                        }
                    }
                }
            }
        }

        return list.ToArray();
    }

    public FishCatchableScriptableObject[] GetAllCatchables()
    {
        return fishCatchables;
    }

    public string GetTitleText()
    {
        return titleTextLocalized.GetLocalizedString();
    }

    public uint GetUniqueID()
    {
        return uniqueid;
    }

    /// <summary>
    /// Recomputed from the ID on every call rather than read from the serialized uniqueColor field.
    /// </summary>
    public Color GetUniqueColor()
    {
        return HawkMathUtils.UniqueIDToColor(GetUniqueID());
    }

    public Sprite GetAreaIcon()
    {
        return areaIcon;
    }

    public bool ShouldDisplayInFishingBook()
    {
        return bDisplayInFishingBook;
    }
}
