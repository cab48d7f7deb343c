/*
 * Stores which scientists were found as a flags mask in the save data. Found ORs one in, reports
 * the full mask and saves, and OnMissionCheck completes the mission once every enum bit is
 * present. PlayedIntro is the only step that starts the mission; LeaderInitial just records the
 * leader's first talk and saves.
 */
using System;

/// <summary>
/// Find the lab's scientists: after the intro and the leader's first talk, each scientist found
/// is saved; finding all of them completes the mission.
/// </summary>
public class WorldMissionWobblyIslandFindScientists : WorldMission
{
    public Action<FindScientistsType> onFoundUpdated;

    /// <summary>
    /// OR of every scientist value, built once when the class loads.
    /// </summary>
    private static readonly FindScientistsType AllScientists = GetAllScientists();

    private WorldMissionWobblyIslandFindScientistsData data = new WorldMissionWobblyIslandFindScientistsData();

    private static FindScientistsType GetAllScientists()
    {
        FindScientistsType all = 0;
        foreach (FindScientistsType scientist in Enum.GetValues(typeof(FindScientistsType)))
        {
            all |= scientist;
        }
        return all;
    }

    public override WorldMissionSaveData GetSaveData()
    {
        return data;
    }

    protected override void OnMissionCheck()
    {
        base.OnMissionCheck();

        // Bits outside AllScientists are ignored; with AllScientists 7 and found 3, 3 != 7, so the
        // check does nothing.
        if ((data.foundScientists & AllScientists) == AllScientists && !IsCompleted())
        {
            CompleteMission();
        }
    }

    public bool HasPlayedIntro()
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
        StartMissionIfNotAlready();
        SaveMission();
    }

    public bool HasLeaderInitial()
    {
        return data.bLeaderInitial;
    }

    public void LeaderInitial()
    {
        if (data.bLeaderInitial)
        {
            return;
        }
        data.bLeaderInitial = true;
        SaveMission();
    }

    public bool HasFound(FindScientistsType scientist)
    {
        // Any shared bit counts, so a combined value reads as found if one of its scientists is.
        return (data.foundScientists & scientist) != 0;
    }

    public void Found(FindScientistsType scientist)
    {
        if (HasFound(scientist))
        {
            return;
        }
        data.foundScientists |= scientist;
        // Listeners get the whole found mask rather than the single scientist just added.
        onFoundUpdated?.Invoke(data.foundScientists);
        SaveMission();
    }

    public FindScientistsType GetFoundScientists()
    {
        return data.foundScientists;
    }
}
