/*
 * Binds a serialized mission GUID and variable GUID string to a live common mission, then reads,
 * writes and watches that variable. Each read or write parses missionGUID again and looks the
 * mission up through the WorldMissionManager singleton; when the GUID does not parse, writes do
 * nothing and reads return 0. Listeners go in a local list: the first AddVariableChangeCallback
 * runs Setup, which hooks the mission if it is already active and registers for its start, and
 * removing the last listener runs Unsetup. The mission reports changes to
 * OnVariableChangedCallback, which passes them on to every listener.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class MissionCommonVar
{
    [SerializeField, WorldMission(typeof(WorldMissionCommon))] private string missionGUID; 
    [SerializeField] private string variableGUIDStr;
    /// <summary>
    /// Created lazily in Setup and walked by OnVariableChangedCallback on every change.
    /// </summary>
    private List<WorldMissionCommon.OnMissionCommonVariableChanged> callbacks;

    /// <summary>
    /// True from Setup until Unsetup, so the start callback and variable hook are registered only
    /// once.
    /// </summary>
    private bool bSetup;
    /// <summary>
    /// The mission hooked by OnMissionStarted; Unsetup uses it to remove the variable hook.
    /// </summary>
    private WorldMissionCommon mission;
    /// <summary>
    /// Used as the out target of every TryParse, so it holds the last parsed GUID; Unsetup removes
    /// the start callback under this value.
    /// </summary>
    Guid _missionGUID = new Guid();
    private void Setup()
    {
        if (bSetup)
        {
            Debug.LogError("You have already setup this variable");
            return;
        }

        bSetup = true;
        if (callbacks == null)
        {
            callbacks = new List<WorldMissionCommon.OnMissionCommonVariableChanged>();
        }

        //Setup to track for when the creation of the mission when we have one
        if (Guid.TryParse(missionGUID, out _missionGUID))
        {
            WorldMissionManager worldMissionManager = UnitySingleton<WorldMissionManager>.Instance;
            if (worldMissionManager)
            {
                // An already running mission is hooked at once, and the start callback is still
                // registered for later starts.
                WorldMissionCommon existingMission = worldMissionManager.GetActiveMission<WorldMissionCommon>(_missionGUID);
                if (existingMission)
                {
                    OnMissionStarted(existingMission);
                }
                worldMissionManager.AddStartCallback(_missionGUID, OnMissionStarted);
            }
        }
    }

    private void Unsetup()
    {
        if (!bSetup)
        {
            return;
        }

        bSetup = false;
        
        // Checks InstanceExists first, so teardown only reaches the manager when one exists.
        if (UnitySingleton<WorldMissionManager>.InstanceExists)
        {
            UnitySingleton<WorldMissionManager>.GetRawInstance().RemoveStartCallback(_missionGUID, OnMissionStarted);
        }

        if (mission)
        {
            mission.RemoveVariableChangedCallback(variableGUIDStr, OnVariableChangedCallback);
        }
    }

    private void OnMissionStarted(WorldMission worldMission)
    {
        // The as cast leaves mission null for a non-common mission, and then nothing is hooked.
        mission = worldMission as WorldMissionCommon;
        if (mission)
        {
            mission.AddVariableChangedCallback(variableGUIDStr, OnVariableChangedCallback, true);
        }
    }

    private void OnVariableChangedCallback(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
    {
        for (int i = 0; i < callbacks.Count; i++)
        {
            // Null entries are skipped by the null-conditional call rather than removed.
            callbacks[i]?.Invoke(mission, variableGUIDStr, variableValue);
        }
    }

    public void AddVariableChangeCallback(WorldMissionCommon.OnMissionCommonVariableChanged callback, bool bInvokeCallback = true)
    {
        if (!bSetup)
        {
            Setup();
        }

        // When a mission is already hooked, the new listener fires once with the current value;
        // for example, a variable at 3 yields callback(mission, guid, 3) before it is added.
        if (mission && bInvokeCallback && callback != null)
        {
            callback.Invoke(mission, variableGUIDStr, mission.GetVariable(variableGUIDStr));
        }
        callbacks.Add(callback);

    }

    public void RemoveVariableChangeCallback(WorldMissionCommon.OnMissionCommonVariableChanged callback)
    {
        // Only a successful removal that empties the list triggers Unsetup.
        if (callbacks != null && callbacks.Remove(callback))
        {
            if (callbacks.Count == 0)
            {
                Unsetup();
            }
        }
    }
    
    public void SetVariable(int value, bool bSave = true)
    {
        if (Guid.TryParse(missionGUID, out _missionGUID))
        {
            // Writes reach only an active mission; otherwise they are silently ignored.
            WorldMissionCommon worldMissionCommon = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(_missionGUID) as WorldMissionCommon;
            if (worldMissionCommon)
            {
                worldMissionCommon.SetVariable(variableGUIDStr, value, bSave);
            }
        }
    }

    public int GetVariable()
    {
        if (Guid.TryParse(missionGUID, out _missionGUID))
        {
            // Reads use GetMission rather than GetActiveMission; without an instance, a completed
            // mission reads as int.MaxValue and anything else reads as 0.
            WorldMissionCommon worldMissionCommon = UnitySingleton<WorldMissionManager>.Instance.GetMission(_missionGUID) as WorldMissionCommon;
            if (worldMissionCommon)
            {
                return worldMissionCommon.GetVariable(variableGUIDStr);
            }

            if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(_missionGUID))
            {
                return int.MaxValue;
            }
        }

        return 0;
    }

    public void IncrementValue(bool bSave = true)
    {
        if (Guid.TryParse(missionGUID, out _missionGUID))
        {
            WorldMissionCommon worldMissionCommon = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(_missionGUID) as WorldMissionCommon;
            if (worldMissionCommon)
            {
                worldMissionCommon.IncrementValue(variableGUIDStr, bSave);
            }
        }
    }

    public void DecrementValue(bool bSave = true)
    {
        if (Guid.TryParse(missionGUID, out _missionGUID))
        {
            WorldMissionCommon worldMissionCommon = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(_missionGUID) as WorldMissionCommon;
            if (worldMissionCommon)
            {
                worldMissionCommon.DecrementValue(variableGUIDStr, bSave);
            }
        }
    }

    /// <summary>
    /// The handle goes to the active mission only; an inactive mission gets nothing.
    /// </summary>
    public void AddStopSavingVar(UnityEngine.Object handle)
    {
        if (Guid.TryParse(missionGUID, out _missionGUID))
        {
            WorldMission mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(_missionGUID);
            if (mission)
            {
                mission.AddStopSavingHandle(handle);
            }
        } 
    } 
    
    public void RemoveStopSavingVar(UnityEngine.Object handle)
    {
        if (Guid.TryParse(missionGUID, out _missionGUID))
        {
            WorldMission mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(_missionGUID);
            if (mission)
            {
                mission.RemoveStopSavingHandle(handle);
            }
        }
    }

    /// <summary>
    /// Returns false when the GUID does not parse or the mission is not active.
    /// </summary>
    public bool IsSaveLocked()
    {
        if (Guid.TryParse(missionGUID, out _missionGUID))
        {
            WorldMission mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(_missionGUID);
            if (mission)
            {
                return mission.IsSaveLocked();
            }
        }

        return false;
    }

    public bool IsMissionCompleted()
    {
        return Guid.TryParse(missionGUID, out _missionGUID) && UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(_missionGUID);
    }

    public bool IsMissionActive()
    {
        return Guid.TryParse(missionGUID, out _missionGUID) && UnitySingleton<WorldMissionManager>.Instance.IsMissionActive(_missionGUID);
    }

    public string GetVariableGuidStr()
    {
        return variableGUIDStr;
    }
}
