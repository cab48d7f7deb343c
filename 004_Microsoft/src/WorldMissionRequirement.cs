/*
 * Requires every mission listed in missionsCompletedRequired to be completed before the mission
 * can start. The GUIDComponent is cached on first use, and a requirement whose own GUID equals
 * fromGuid logs an error and fails. With no save manager, no mission manager, no save mission data
 * or no list, the loop is skipped and the check passes.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(GUIDComponent))]
public class WorldMissionRequirement : MonoBehaviour
{
    [SerializeField, WorldMission] private string[] missionsCompletedRequired;

    private GUIDComponent guidComponent;
    public bool HasMetRequirementsToStart(Guid fromGuid)
    {
        if (!guidComponent)
        {
            guidComponent = GetComponent<GUIDComponent>();
        }
        
        if (guidComponent && guidComponent.GetGUID() == fromGuid)
        {
            Debug.LogError("You cannot have a mission requirement which has the same guid as the mission itself");
            return false;
        }
        
        if (SaveGameManager.Instance)
        {
            WorldMissionManager worldMissionManager = UnitySingleton<WorldMissionManager>.Instance;
            if (worldMissionManager && SaveGameManager.Instance.GetSaveMissionData() != null && missionsCompletedRequired != null)
            {
                // One incomplete mission fails the whole check; an empty list passes.
                for (int i = 0; i < missionsCompletedRequired.Length; i++)
                {
                    Guid missionGuid = Guid.Parse(missionsCompletedRequired[i]);
                    if (!worldMissionManager.IsMissionCompleted(missionGuid))
                    {
                        return false;
                    }
                }
            }
        }
        return true;
    } 
    
}
