/*
 * Wraps an array of requirements so callers can subscribe, unsubscribe and test them as one unit.
 * Each call is forwarded to every element in order.
 */
using System;
using UnityEngine;

[Serializable]
public class MissionCommonComponentRequirements
{
    [SerializeField]
    private MissionCommonComponentRequirement[] requirements;

    public void SetupVariableChangeCallback(WorldMissionCommon.OnMissionCommonVariableChanged callback, bool bInvokeCallback = true)
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].SetupVariableChangeCallback(callback, bInvokeCallback);
            }
        }
    }

    public void UnsetupVariableChangeCallback(WorldMissionCommon.OnMissionCommonVariableChanged callback)
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].UnsetupVariableChangeCallback(callback);
            }
        }
    }
    
    public bool IsRequirementsMetAndHasRequirements()
    {
        // Unlike IsRequirementsMet, an empty array gives false here: zero requirements returns
        // false.
        return IsRequirementsMet() && requirements.Length > 0;
    }

    public bool IsRequirementsMet()
    {
        // Returns false at the first unmet requirement; an empty array gives true.
        foreach (var requirement in requirements)
        {
            if (!requirement.IsRequirementsMet())
            {
                return false;
            }
        }

        return true;
    }
}
