/*
 * Saved progress for a trials mission, made of story flags plus two bit sets of scroll types, one
 * for found and one for delivered. The found bits can be set or cleared freely. A delivery change
 * is refused with an error unless the scroll is found.
 */
using System;
using UnityEngine;

[Serializable]
public class WorldMissionWobblyIslandAncientTrialsData : WorldMissionSaveData
{
    #region Variables
    public bool bIntro;
    public AncientTrialsScrollChestType foundScrolls;
    public AncientTrialsScrollChestType deliveredScrolls;
    public bool bHasAllScrollsDeliveredPlayed;
    public bool bHasDeliveredHat;
    public bool bHasCompletedTheTrials;
    public bool bPostCompletedTrials;
    #endregion

    #region Functions
    public bool IsScrollFound(AncientTrialsScrollChestType scroll)
    {
        // True when any bit of scroll is set, so with only A found, IsScrollFound(A | B) returns
        // true.
        return (foundScrolls & scroll) != 0;
    }

    public void SetScrollFound(AncientTrialsScrollChestType scroll, bool bFound)
    {
        if(bFound)
            foundScrolls |= scroll;
        else
            foundScrolls &= ~scroll;
    }

    public bool IsScrollDelivered(AncientTrialsScrollChestType scroll)
    {
        return (deliveredScrolls & scroll) != 0;
    }

    public void SetScrollDelivered(AncientTrialsScrollChestType scroll, bool bDelivered)
    {
        // The check also blocks clearing delivery for a scroll that is not found.
        if (!IsScrollFound(scroll))
        {
            Debug.LogError("You can't deliver the scroll if you haven't found it!");
            return;
        }

        if (bDelivered)
            deliveredScrolls |= scroll;
        else
            deliveredScrolls &= ~scroll;
    }
    #endregion
}
