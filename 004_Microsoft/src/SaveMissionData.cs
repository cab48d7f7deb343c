/*
 * Stores mission progress: a list of completed mission GUIDs and a list of per-mission string data
 * for missions in progress. PostLoad restores null lists and drops any entry keyed by Guid.Empty,
 * while IsValid reports such entries without removing them. Complete keeps the completed list free
 * of duplicates.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class SaveActiveMissionData
{
    public Guid missionGuid;
    /// <summary>
    /// Free-form state string for the mission; this class never reads it.
    /// </summary>
    public string data;
}

[Serializable]
public class SaveMissionData : ISaveGame
{
    public List<Guid> missions_Completed = new List<Guid>();

    public List<SaveActiveMissionData> missions_Data = new List<SaveActiveMissionData>();

    public void Default()
    {
    }

    public void PreSave()
    {
    }

    public void PostLoad()
    {
        if (missions_Completed == null)
        {
            missions_Completed = new List<Guid>();
        }

        if (missions_Data == null)
        {
            missions_Data = new List<SaveActiveMissionData>();
        }

        // Entries with an empty GUID cannot match a real mission, so they are discarded.
        missions_Completed.RemoveAll(x => { return x == Guid.Empty; });
        missions_Data.RemoveAll(x => { return x.missionGuid == Guid.Empty; });
    }

    public void Complete(Guid missionGuid)
    {
        if (!missions_Completed.Contains(missionGuid))
        {
            missions_Completed.Add(missionGuid);
        }
    }

    /// <summary>
    /// Removes the mission if present; otherwise nothing changes.
    /// </summary>
    public void Uncomplete(Guid missionGuid)
    {
        missions_Completed.Remove(missionGuid);
    }

    public bool IsCompleted(Guid missionGuid)
    {
        return missions_Completed.Contains(missionGuid);
    }

    /// <summary>
    /// Creates and stores an entry when none matches, so even a lookup adds a record that will be
    /// saved.
    /// </summary>
    public SaveActiveMissionData GetActiveMissionData(Guid missionGuid)
    {
        for (int i = 0; i < missions_Data.Count; i++)
        {
            if (missions_Data[i].missionGuid == missionGuid)
            {
                return missions_Data[i];
            }
        }

        SaveActiveMissionData saveActiveMissionData = new SaveActiveMissionData();
        saveActiveMissionData.missionGuid = missionGuid;

        missions_Data.Add(saveActiveMissionData);

        return saveActiveMissionData;
    }

    public bool IsValid()
    {
        // Lists are null-checked here, so this can run before PostLoad.
        if (missions_Completed != null)
        {
            foreach (Guid guid in missions_Completed)
            {
                if (guid == Guid.Empty)
                {
                    return false;
                }
            }
        }

        if (missions_Data != null)
        {
            foreach (SaveActiveMissionData data in missions_Data)
            {
                if (data.missionGuid == Guid.Empty)
                {
                    return false;
                }
            }
        }

        return true;
    }
}
