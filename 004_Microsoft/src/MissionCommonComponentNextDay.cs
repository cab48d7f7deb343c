/*
 * Applies completion variables when its requirements are met. It checks once at Start and again on
 * every next-day event from the day-night cycle. Absent or empty requirements never complete it.
 */
using FMODUnity;
using UnityEngine;
using UnityEngine.Rendering;

public class MissionCommonComponentNextDay : MonoBehaviour
{
    [SerializeField]
    private MissionCommonComponentRequirements requirements;
    [SerializeField]
    private MissionCommonVarSetter[] completedVars;

    private void Start()
    {
        CheckNextDay();
    }

    private void OnEnable()
    {
        // If no cycle exists at enable time, the subscription is skipped and is not retried later.
        if (DayNightCycle.Instance)
        {
            DayNightCycle.Instance.onNextDay += OnNextDay;
        }
    }

    private void OnDisable()
    {
        if (DayNightCycle.InstanceExists)
        {
            DayNightCycle.Instance.onNextDay -= OnNextDay;
        }
    }
    
    private void OnNextDay(int dayNum)
    {
        CheckNextDay();
    }

    private void CheckNextDay()
    {
        if (requirements == null)
            return;

        if (!requirements.IsRequirementsMetAndHasRequirements())
            return;

        if (completedVars != null)
        {
            for (int i = 0; i < completedVars.Length; i++)
            {
                completedVars[i].Apply(true);
            }
        }
    }
}
