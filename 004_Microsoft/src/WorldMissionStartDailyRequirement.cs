/*
 * Blocks a mission from starting if any listed mission was already completed today. The check
 * reads the daily-completion component from the WorldMissionManager singleton's GameObject. With
 * no manager instance or no list it passes, and the mission argument is never consulted.
 */
using System;

using UnityEngine;
[Serializable]
public class WorldMissionStartDailyRequirementData
{
    [WorldMission] public string missionGuid;
}


public class WorldMissionStartDailyRequirement : MonoBehaviour, IWorldMissionHasMetRequirementsToStart
{
    [SerializeField] private WorldMissionStartDailyRequirementData[] missionsMustNotBeCompletedToday;
    public bool HasMetRequirementsToStart(WorldMission mission)
    {
        if (UnitySingleton<WorldMissionManager>.Instance)
        {
            WorldMissionManager_DailyCompletedMissions worldMissionManager_DailyCompletedMissions =
                UnitySingleton<WorldMissionManager>.GetRawInstance()
                    .GetComponent<WorldMissionManager_DailyCompletedMissions>();
            if (missionsMustNotBeCompletedToday != null)
            {
                for (int i = 0; i < missionsMustNotBeCompletedToday.Length; i++)
                {
                    // Returns false on the first match, so the order of entries never changes the
                    // result.
                    if (worldMissionManager_DailyCompletedMissions.IsMissionCompletedToday(missionsMustNotBeCompletedToday[i].missionGuid))
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }
}
