/*
 * Shows a checklist that ticks each scientist found in the find-the-scientists world mission.
 * Start registers for the mission's start and handles the cases where it is already running or
 * already completed. While the mission is active, the found-updated event plays a tick sound and
 * refreshes every tick from the mission's found flags.
 */
using UnityEngine;
using System;
using FMODUnity;

[Serializable]
public class ScientistNotepadData
{
    public FindScientistsType scientistType;
    /// <summary>
    /// Shown when scientistType is among the found flags, and hidden otherwise.
    /// </summary>
    public GameObject tickObject;
}

[DisallowMultipleComponent]
public class LabScientistNotepad : MonoBehaviour
{
    [SerializeField, WorldMission]
    private string scientistMissionGuidStr;

    [SerializeField]
    private ScientistNotepadData[] notepadDatas;

    [SerializeField, EventRef]
    private string tickSound = "event:/UI/UI_ScientistFound";

    /// <summary>
    /// Set only once the mission has started; it is kept so OnDestroy can unsubscribe from
    /// onFoundUpdated.
    /// </summary>
    private WorldMissionWobblyIslandFindScientists scientistsMission;

    private Guid missionGUID;

    private void Start()
    {
        if (Guid.TryParse(scientistMissionGuidStr, out missionGUID))
        {
            if (UnitySingleton<WorldMissionManager>.Instance)
            {
                // The callback is registered even if the mission is already active, and the direct
                // call below covers that case.
                UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(missionGUID, OnWorldMissionStarted);

                WorldMission worldMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGUID);
                if (worldMission != null)
                {
                    OnWorldMissionStarted(worldMission);
                }
                else if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGUID))
                {
                    for (int i = 0; i < notepadDatas.Length; i++)
                    {
                        notepadDatas[i].tickObject.SetActive(true);
                    }
                }
            }
        }
    }

    private void OnDestroy()
    {
        if (UnitySingleton<WorldMissionManager>.InstanceExists)
        {
            UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(missionGUID, OnWorldMissionStarted);
        }

        if (scientistsMission)
        {
            scientistsMission.onFoundUpdated -= OnFoundUpdated;
        }
    }

    private void OnWorldMissionStarted(WorldMission worldMission)
    {
        scientistsMission = worldMission as WorldMissionWobblyIslandFindScientists;
        if (scientistsMission)
        {
            scientistsMission.onFoundUpdated += OnFoundUpdated;
            UpdateScientistCheckList(scientistsMission.GetFoundScientists());
        }
    }

    private void OnFoundUpdated(FindScientistsType scientistsFound)
    {
        if (!string.IsNullOrEmpty(tickSound))
        {
            // The sound is played without a position.
            RuntimeManager.PlayOneShot(tickSound);
        }

        UpdateScientistCheckList(scientistsFound);
    }

    private void UpdateScientistCheckList(FindScientistsType scientistsFound)
    {
        for (int i = 0; i < notepadDatas.Length; i++)
        {
            // The found value is used as a bit mask: an entry of type 4 is ticked when the mask is
            // 5 (4 & 5 = 4) and hidden when the mask is 3 (4 & 3 = 0).
            notepadDatas[i].tickObject.SetActive((notepadDatas[i].scientistType & scientistsFound) != 0);
        }
    }
}
