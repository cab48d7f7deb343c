/*
 * Holds miscellaneous player progress: unlocked present GUIDs, money, and three counters read and
 * written through the WobblyPlayerStat enum. Only money is sent over the network; the presents and
 * counters are kept in the save. PostLoad repairs a null present list, drops empty GUIDs and
 * clamps negative money to zero.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[System.Serializable]
public class PlayerMiscData : ISaveGame, IHawkMessage
{
    public List<Guid> presentsUnlocked = new List<Guid>();
    public int money;

    /// <summary>
    /// Each counter is a ushort, so it holds 0 to 65535. They are reached only through
    /// GetWobblyStat and SetWobblyStat.
    /// </summary>
    [SerializeField] private ushort stat_snowmanDestroyed;
    [SerializeField] private ushort stat_toxicWasteBarrelsFed;
    [SerializeField] private ushort stat_candycanes;
    
    public void Default()
    {
    }

    public void PreSave()
    {

    }

    public void PostLoad()
    {
        if(presentsUnlocked == null)
        {
            presentsUnlocked = new List<Guid>();
        }

        presentsUnlocked.RemoveAll(x => (Guid.Empty == x));

        if(money < 0)
        {
            money = 0;
        }
    }

    public void Deserialize(HawkNetReader reader)
    {
        // Only money is read here, matching Serialize. Presents and stats keep whatever value they
        // already had.
        money = reader.ReadInt32();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(money);
    }

    public void UnlockPresent(Guid presentGUID)
    {
        // Keeps the list free of duplicates.
        if(!presentsUnlocked.Contains(presentGUID))
        {
            presentsUnlocked.Add(presentGUID);
        }
    }

    public void LockPresent(Guid presentGUID)
    {
        presentsUnlocked.Remove(presentGUID);
    }

    public void LockAllPresents()
    {
        presentsUnlocked.Clear();
    }

    public ushort GetWobblyStat(WobblyPlayerStat playerStat)
    {
        switch (playerStat)
        {
            case WobblyPlayerStat.SnowmanDestroyed:
                return stat_snowmanDestroyed;
            case WobblyPlayerStat.ToxicWasteBarrelsFed:
                return stat_toxicWasteBarrelsFed;
            case WobblyPlayerStat.CandyCanes:
                return stat_candycanes;
            default:
                // Any stat not listed reads as zero. SetWobblyStat ignores such stats in the same
                // way.
                return 0;
        }
    }

    public void SetWobblyStat(WobblyPlayerStat playerStat, ushort stat)
    {
        switch (playerStat)
        {
            case WobblyPlayerStat.SnowmanDestroyed:
                stat_snowmanDestroyed = stat;
                break;

            case WobblyPlayerStat.ToxicWasteBarrelsFed:
                stat_toxicWasteBarrelsFed = stat;
                break;

            case WobblyPlayerStat.CandyCanes:
                stat_candycanes = stat;
                break;
        }
    }

    public bool IsPresentUnlocked(Guid presentGUID)
    {
        return presentsUnlocked.Contains(presentGUID);
    }

    public bool IsValid()
    {
        foreach (var presentGUID in presentsUnlocked)
        {
            if(Guid.Empty == presentGUID)
            {
                return false;
            }
        }

        return true;
    }
}
