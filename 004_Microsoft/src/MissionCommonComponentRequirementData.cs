/*
 * Decides whether one requirement on a mission variable holds. While the variable's mission is
 * active, its value is compared with a constant or with another variable, and an optional second
 * comparison on the same value must also pass. When the mission is not active, the flags decide
 * instead: a completed mission passes only with bCompleteIfMissionIsCompleted, and any other
 * mission returns bCompleteIfMissionIsNotActive.
 */
using System;
using UnityEngine;

[Serializable]
public class MissionCommonComponentRequirementData
{
    public MissionCommonVar variable;
    
    [Tooltip("Whether the requirement is met if the mission is completed")]
    public bool bCompleteIfMissionIsCompleted;

    [Tooltip("Whether the requirement is met if the mission is not active (Useful for series missions)")]
    public bool bCompleteIfMissionIsNotActive;
    
    public bool bCompareAgainstVariable;
    public int compareValue;

    public MissionCommonVar compareVar;
    public CommonMissionCompareRequirement compare;
    
    public bool bCompare2;
    public bool bCompare2AgainstVariable;
    public int compareValue2;
    public MissionCommonVar compare2Var;
    public CommonMissionCompareRequirement compare2;

    public bool IsComplete()
    {
        if (variable.IsMissionActive())
        {
            // The same value feeds both comparisons, so the pair can express a range.
            int value = variable.GetVariable();
            bool bComplete;
            if (!bCompareAgainstVariable)
            {
                bComplete = Compare(value, compareValue, compare);
            }
            else
            {
                bComplete = Compare(value, compareVar.GetVariable(), compare);
            }

            // The second test runs only when the first passed; for example, value 5 with
            // GreaterThan 2 and LessThan 10 gives true, but LessThan 4 gives false.
            if (bCompare2 && bComplete)
            {
                if (!bCompare2AgainstVariable)
                {
                    bComplete &= Compare(value, compareValue2, compare2);
                }
                else
                {
                    bComplete &= Compare(value, compare2Var.GetVariable(), compare2);
                }
            }

            return bComplete;
        }
        else
        {
            // Example: a completed mission with bCompleteIfMissionIsCompleted false returns false
            // even when bCompleteIfMissionIsNotActive is true.
            bool bMissionCompleted = variable.IsMissionCompleted();
            if (bMissionCompleted && bCompleteIfMissionIsCompleted)
            {
                return true;
            }

            if (bMissionCompleted)
            {
                return false;
            }

            return bCompleteIfMissionIsNotActive;
        }
    }

    /// <summary>
    /// value is the left operand, so GreaterThan means value &gt; compareValue; for example, 4
    /// against 3 is true.
    /// </summary>
    private bool Compare(int value, int compareValue, CommonMissionCompareRequirement compare)
    {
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
        // Enum values not listed above log an error and count as not met.
        Debug.LogError("No compare requirement " + compare);
        return false;
    }
}
