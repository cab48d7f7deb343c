/*
 * Condition that holds when every listed mission id is completed in the save data and every listed
 * active id is active in WorldMissionManager; null or empty lists pass.
 */
using System;
using UnityEngine;

public class WorldMissionPredicate : PredicateComponent
{
    [SerializeField,WorldMission]
    private string[] missionsCompleted;

    [SerializeField,WorldMission] 
    private string[] missionsActive;

    public override bool IsTrue()
    {
        // With no SaveGameManager or no mission data, nothing is checked and the result is true.
        if (SaveGameManager.Instance)
        {
            SaveMissionData saveMissionData = SaveGameManager.Instance.GetSaveMissionData();
            if (saveMissionData != null)
            {
                if (missionsCompleted != null)
                {
                    for (int i = 0; i < missionsCompleted.Length; ++i)
                    {
                        // Each entry is parsed as a Guid, and a malformed string makes Guid.Parse
                        // throw.
                        if (!saveMissionData.IsCompleted(Guid.Parse(missionsCompleted[i])))
                            return false;
                    }
                }

                // Active missions are checked only when a WorldMissionManager exists; otherwise
                // that list is ignored.
                if (missionsActive != null && UnitySingleton<WorldMissionManager>.Instance)
                {
                    for (int i = 0; i < missionsActive.Length; ++i)
                    {
                        if (!UnitySingleton<WorldMissionManager>.Instance.IsMissionActive(Guid.Parse(missionsActive[i])))
                            return false;
                    }
                }
            }
        } 

        return true;
    }
}
