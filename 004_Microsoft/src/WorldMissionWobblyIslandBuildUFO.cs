/*
 * Keeps the collected UFO parts as one bit mask in the save data. Collect ORs a part's bits in,
 * raises onCollectedMaskUpdated and saves, and OnMissionCheck completes the mission once the mask
 * holds every enum bit. Initial starts the mission; collecting a part does not.
 */
using System;

/// <summary>
/// Build the UFO: after the first scene at the mountain base, each UFO part collected is saved
/// and reported; collecting every part completes the mission.
/// </summary>
public class WorldMissionWobblyIslandBuildUFO : WorldMission
{
    public Action<MissionBuildUFOPart> onCollectedMaskUpdated;

    /// <summary>
    /// OR of all part values; if they were 1, 2 and 4, this would be 7.
    /// </summary>
    private static readonly MissionBuildUFOPart AllParts = GetAllParts();

    private WorldMissionWobblyIslandBuildUFOData data = new WorldMissionWobblyIslandBuildUFOData();

    private static MissionBuildUFOPart GetAllParts()
    {
        MissionBuildUFOPart all = 0;
        foreach (MissionBuildUFOPart part in Enum.GetValues(typeof(MissionBuildUFOPart)))
        {
            all |= part;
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

        // Masking with AllParts ignores stray bits; a mask of 5 against 7 gives 5, so the mission
        // stays open.
        if ((data.collectedMask & AllParts) == AllParts && !IsCompleted())
        {
            CompleteMission();
        }
    }

    public bool HasPlayedInitial()
    {
        return data.bInitial;
    }

    public void Initial()
    {
        if (data.bInitial)
        {
            return;
        }
        data.bInitial = true;
        StartMissionIfNotAlready();
        SaveMission();
    }

    public bool HasCollected(MissionBuildUFOPart part)
    {
        // True if any bit of part is set, so a combined value counts as collected when even one of
        // its parts is.
        return (data.collectedMask & part) != 0;
    }

    public void Collect(MissionBuildUFOPart part)
    {
        if (HasCollected(part))
        {
            return;
        }
        data.collectedMask |= part;
        // Passes the whole mask, not just the new part, so listeners can redraw every part from
        // it.
        onCollectedMaskUpdated?.Invoke(data.collectedMask);
        SaveMission();
    }

    public MissionBuildUFOPart GetCollectedMask()
    {
        return data.collectedMask;
    }
}
