/*
 * Decides whether a set of mission conditions holds, and lets other components listen for changes
 * to the variables behind those conditions. IsRequirementsMet checks three things in turn and
 * stops at the first failure: an optional time-of-day window, that each requirement entry is
 * complete, and that each listed object is active in the hierarchy. The setup and unsetup methods
 * forward one callback to every requirement's variable, so callers pair them to remove the
 * callback from each variable it was added to.
 */
using UnityEngine;

public class MissionCommonComponentRequirement : MonoBehaviour
{
    [SerializeField]
    private MissionCommonComponentRequirementData[] requirements;
    [SerializeField]
    private bool bUseTimeOfDay = false;
    [SerializeField, DayNightCycleTimeAttribute]
    private float fromTime;
    [SerializeField, DayNightCycleTimeAttribute]
    private float toTime;
    [SerializeField]
    private GameObject[] allMustBeActive;

    public bool IsRequirementsMet()
    {
        // The time window applies only when bUseTimeOfDay is set and a DayNightCycle instance
        // exists; with no instance this check passes.
        if (bUseTimeOfDay && DayNightCycle.Instance)
        {
            if (!DayNightCycle.Instance.IsBetweenTwoTime(fromTime, toTime))
            {
                return false;
            }
        }

        // A null or empty array adds no condition, so with nothing configured the method returns
        // true.
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; ++i)
            {
                if (!requirements[i].IsComplete())
                {
                    return false;
                }
            }
        }

        if (allMustBeActive != null)
        {
            for (int i = 0; i < allMustBeActive.Length; ++i)
            {
                // activeInHierarchy is false when any parent is inactive, even if the object
                // itself is active.
                if (!allMustBeActive[i].activeInHierarchy)
                {
                    return false;
                }
            }
        }

        return true;
    }

    public void SetupVariableChangeCallback(WorldMissionCommon.OnMissionCommonVariableChanged callback, bool bInvokeCallback = true)
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; ++i)
            {
                // bInvokeCallback is passed straight through to each variable's
                // AddVariableChangeCallback.
                requirements[i].variable.AddVariableChangeCallback(callback, bInvokeCallback);
            }
        }
    }

    public void UnsetupVariableChangeCallback(WorldMissionCommon.OnMissionCommonVariableChanged callback)
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; ++i)
            {
                requirements[i].variable.RemoveVariableChangeCallback(callback);
            }
        }
    }
}
