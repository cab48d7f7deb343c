/*
 * Keeps one lazily created registry that maps each RewardData's asset GUID to that object so
 * rewards can later be found by GUID; the list overloads just pass each element to the single-item
 * methods.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class RewardManagerDatabase
{

    private static RewardManagerDatabase _instance;
    public static RewardManagerDatabase Instance { get { if (_instance == null) { _instance = new RewardManagerDatabase(); } return _instance; } }

    Dictionary<Guid, RewardData>    registeredRewardsHashMap   = new Dictionary<Guid, RewardData>();

    private RewardManagerDatabase() { }

    public void Register(IList<RewardData> rewardDatas)
    {
        for (int i = 0; i < rewardDatas.Count; ++i)
        {
            Register(rewardDatas[i]);
        }
    }

    public void Unregister(IList<RewardData> rewardDatas)
    {
        for (int i = 0; i < rewardDatas.Count; ++i)
        {
            Unregister(rewardDatas[i]);
        }
    }

    public void Register(RewardData rewardData)
    {
        // Objects that test false, null included, are ignored rather than registered.
        if (!rewardData)
            return;

        // Add throws if the same GUID is already present, so registering a reward twice fails
        // instead of replacing it.
        registeredRewardsHashMap.Add(rewardData.GetAssetid(), rewardData);
    }

    public void Unregister(RewardData rewardData)
    {
        if (!rewardData)
            return;

        // Removing an unregistered GUID does nothing.
        registeredRewardsHashMap.Remove(rewardData.GetAssetid());
    }

    public bool IsRegistered(RewardData rewardData)
    {
        return registeredRewardsHashMap.ContainsKey(rewardData.GetAssetid());
    }

    public RewardData GetRewardData(Guid guid)
    {
        // An unknown GUID leaves rd at its default, so the caller receives null.
        registeredRewardsHashMap.TryGetValue(guid, out RewardData rd);
        return rd;
    }
}
