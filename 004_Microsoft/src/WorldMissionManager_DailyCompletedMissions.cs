/*
 * Records the guids of missions completed since the last day change. At each new day it clears
 * that record and refreshes the sibling mission manager without clearing its missions, so newly
 * eligible missions can spawn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Sends the callbacks when a mission is completed and a new day happens
public class WorldMissionManager_DailyCompletedMissions : MonoBehaviour
{
    private HashSet<Guid> missionsCompletedToday = new HashSet<Guid>();

    private WorldMissionManager manager;
    private DayNightCycle dayNightCycle;

    private void Awake()
    {
        manager = GetComponent<WorldMissionManager>();
        // Fetched once in Awake; if no day/night cycle exists at that point, day changes are never
        // observed.
        dayNightCycle = DayNightCycle.Instance;
    }

    private void OnEnable()
    {
        if (manager)
            manager.AddCompleteCallback(OnMissionCompleted);

        if (dayNightCycle)
            dayNightCycle.onNextDay += OnNextDay;
    }
    
    private void OnDisable()
    {
        if (manager)
            manager.RemoveCompleteCallback(OnMissionCompleted);

        if (dayNightCycle)
            dayNightCycle.onNextDay -= OnNextDay;
    }
    
    private void OnNextDay(int dayNum)
    {
        missionsCompletedToday.Clear();
        // Refresh(false) keeps completed and active instances and only spawns templates that have
        // become eligible.
        if(manager)
            manager.Refresh(false);
    }

    private void OnMissionCompleted(WorldMission mission)
    {
        if(mission)
            missionsCompletedToday.Add(mission.GetGuid());
    }

    public bool IsMissionCompletedToday(string missionGuid)
    {
        // Strings that do not parse as a guid return false.
        if (Guid.TryParse(missionGuid, out var guid))
            return IsMissionCompletedToday(guid);
        return false;
    }
    
    public bool IsMissionCompletedToday(Guid missionGuid)
    {
        return missionsCompletedToday.Contains(missionGuid);
    }
}
