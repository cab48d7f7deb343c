/*
 * Tests one variable of a given WorldMissionCommonData against a constant. IsComplete reads the
 * value by its GUID string and compares it with the value on the left, so GreaterThan with
 * compareValue 3 passes for 4 and fails for 3. Comparison values that are not listed log an error
 * and return false.
 */
using System;
using UnityEngine;

[Serializable]
public class WorldMissionCommonRequirementData
{
    public string variableGUIDStr;
    public int compareValue;
    public CommonMissionCompareRequirement compare;

    public bool IsComplete(WorldMissionCommonData data)
    {
        int value = data.GetVariable(variableGUIDStr);
        switch (compare)
        {
            case CommonMissionCompareRequirement.Equal:
                return value == compareValue;
            case CommonMissionCompareRequirement.NotEqual:
                return value != compareValue;
            case CommonMissionCompareRequirement.GreaterThan:
                return value > compareValue;
            case CommonMissionCompareRequirement.GreaterThanEqualTo:
                return value >= compareValue;
            case CommonMissionCompareRequirement.LessThan:
                return value < compareValue;
            case CommonMissionCompareRequirement.LessThanEqualTo:
                return value <= compareValue;
        }
        Debug.LogError("No compare requirement " + compare);
        return false;
    }
}
