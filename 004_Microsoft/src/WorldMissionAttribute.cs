using System;
using UnityEngine;

/// <summary>
/// Editor attribute that limits which WorldMission types a field accepts.
/// </summary>
public class WorldMissionAttribute : PropertyAttribute
{
    private Type[] missionOverrideTypes;

    public WorldMissionAttribute(params Type[] missionOverrideTypes)
    {
        this.missionOverrideTypes = missionOverrideTypes;
    }

    public bool IsCorrectType(WorldMission worldMission)
    {
        // With no types given, every mission passes. Otherwise the mission's own type must be
        // assignable to every listed type; a single failure rejects it.
        if (missionOverrideTypes != null)
        {
            Type worldMissionType = worldMission.GetType();
            for (int i = 0; i < missionOverrideTypes.Length; i++)
            {
                if (!missionOverrideTypes[i].IsAssignableFrom(worldMissionType))
                {
                    return false;
                }
            }
        }
        return true;
    }
}
