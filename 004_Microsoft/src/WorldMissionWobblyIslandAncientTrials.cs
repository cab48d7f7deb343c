/*
 * Tracks the trials as flags in one save-data object, which GetSaveData hands out as the mission's
 * saved state. Each setter returns early when the flag already has the asked value, so a repeat
 * call raises no event and saves nothing. Otherwise it changes the data, raises the matching event
 * where there is one, then calls SaveMission. Only PlayedIntro calls StartMissionIfNotAlready, and
 * completion is decided only in OnMissionCheck, once the post-trials flag is set.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// The ancient trials on the island: find the four scrolls and deliver them to the scroll table,
/// deliver the hat (which opens the trial door), complete the trials, then the post-trials scene.
/// Each step is saved with the mission and raises its event so the world pieces update.
/// </summary>
public class WorldMissionWobblyIslandAncientTrials : WorldMission
{
    public Action<AncientTrialsScrollChestType, bool> onScrollsFoundChanged;
    public Action<AncientTrialsScrollChestType, bool> onScrollsDeliveredChanged;
    public Action onDeliveredHat;
    public Action onPostCompletedTrials;

    /// <summary>
    /// Every value of the scroll enum, taken once when the class loads; the loops and the
    /// all-delivered test go by its length, so a scroll added to the enum joins them without other
    /// changes.
    /// </summary>
    private static readonly AncientTrialsScrollChestType[] AllScrolls = (AncientTrialsScrollChestType[])Enum.GetValues(typeof(AncientTrialsScrollChestType));

    private WorldMissionWobblyIslandAncientTrialsData data = new WorldMissionWobblyIslandAncientTrialsData();

    public override WorldMissionSaveData GetSaveData()
    {
        return data;
    }

    protected override void OnMissionCheck()
    {
        base.OnMissionCheck();

        // Checking IsCompleted first means CompleteMission is called only while the mission is not
        // yet marked complete.
        if (data.bPostCompletedTrials && !IsCompleted())
        {
            CompleteMission();
        }
    }

    #region Intro
    public bool HasIntroPlayed()
    {
        return data.bIntro;
    }

    public void PlayedIntro()
    {
        if (data.bIntro)
        {
            return;
        }
        data.bIntro = true;
        // Watching the intro is what starts this mission; none of the later steps start it
        // themselves.
        StartMissionIfNotAlready();
        SaveMission();
    }
    #endregion

    #region Scrolls
    public bool IsScrollFound(AncientTrialsScrollChestType scroll)
    {
        return data.IsScrollFound(scroll);
    }

    public void SetScrollFound(AncientTrialsScrollChestType scroll, bool bFound)
    {
        // Same-value calls return here, so onScrollsFoundChanged fires only on a real change;
        // setting false clears the found flag but leaves any delivered flag as it is.
        if (data.IsScrollFound(scroll) == bFound)
        {
            return;
        }
        data.SetScrollFound(scroll, bFound);
        onScrollsFoundChanged?.Invoke(scroll, bFound);
        SaveMission();
    }

    public bool IsScrollDelivered(AncientTrialsScrollChestType scroll)
    {
        return data.IsScrollDelivered(scroll);
    }

    /// <summary>
    /// A scroll can only be delivered once it has been found.
    /// </summary>
    public void SetScrollDelivered(AncientTrialsScrollChestType scroll, bool bDelivered)
    {
        // Two guards: no change means no event, and a scroll not yet found is ignored whether
        // bDelivered is true or false, so clearing a delivery also needs the scroll found.
        if (data.IsScrollDelivered(scroll) == bDelivered || !data.IsScrollFound(scroll))
        {
            return;
        }
        data.SetScrollDelivered(scroll, bDelivered);
        onScrollsDeliveredChanged?.Invoke(scroll, bDelivered);
        SaveMission();
    }

    /// <summary>
    /// The scrolls found but not yet delivered.
    /// </summary>
    public AncientTrialsScrollChestType[] GetAllUndeliveriedScrolls()
    {
        List<AncientTrialsScrollChestType> scrolls = new List<AncientTrialsScrollChestType>();
        // Walks the scrolls in enum order, so the result keeps that order; an empty array comes
        // back when no scroll is found or every found one is delivered.
        for (int i = 0; i < AllScrolls.Length; i++)
        {
            if (data.IsScrollFound(AllScrolls[i]) && !data.IsScrollDelivered(AllScrolls[i]))
            {
                scrolls.Add(AllScrolls[i]);
            }
        }
        return scrolls.ToArray();
    }

    public int GetDeliveredScrollsCount()
    {
        int count = 0;
        for (int i = 0; i < AllScrolls.Length; i++)
        {
            if (data.IsScrollDelivered(AllScrolls[i]))
            {
                count++;
            }
        }
        return count;
    }

    public bool HasDeliveredAllScrolls()
    {
        // With four scroll values, three delivered gives 3 == 4, which is false; the count looks
        // only at delivered flags.
        return GetDeliveredScrollsCount() == AllScrolls.Length;
    }

    public bool HasPlayedAllScrollsDelivered()
    {
        return data.bHasAllScrollsDeliveredPlayed;
    }

    public void PlayedAllScrollsDelivered()
    {
        if (data.bHasAllScrollsDeliveredPlayed)
        {
            return;
        }
        data.bHasAllScrollsDeliveredPlayed = true;
        SaveMission();
    }
    #endregion

    #region Hat
    public bool HasDeliveredHat()
    {
        return data.bHasDeliveredHat;
    }

    /// <summary>
    /// The hat has been delivered: the trial door opens.
    /// </summary>
    public void PlayTrialDoorCutscene()
    {
        // Only this method sets bHasDeliveredHat, so HasDeliveredHat turns true only through the
        // door cutscene, and onDeliveredHat fires only on the first call.
        if (data.bHasDeliveredHat)
        {
            return;
        }
        data.bHasDeliveredHat = true;
        onDeliveredHat?.Invoke();
        SaveMission();
    }
    #endregion

    #region Trials
    public bool HasCompletedTrials()
    {
        return data.bHasCompletedTheTrials;
    }

    public void CompleteTrials()
    {
        if (data.bHasCompletedTheTrials)
        {
            return;
        }
        data.bHasCompletedTheTrials = true;
        SaveMission();
    }

    public bool HasPostCompletedTrials()
    {
        return data.bPostCompletedTrials;
    }

    public void PostCompleteTrials()
    {
        if (data.bPostCompletedTrials)
        {
            return;
        }
        data.bPostCompletedTrials = true;
        // The event is raised before saving; the next OnMissionCheck then completes the mission,
        // since this flag is all it tests, not bHasCompletedTheTrials.
        onPostCompletedTrials?.Invoke();
        SaveMission();
    }
    #endregion
}
