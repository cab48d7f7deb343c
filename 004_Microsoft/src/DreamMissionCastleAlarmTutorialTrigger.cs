/*
 * Watches for a sleep area identified by a GUID string, subscribes to its player-gone-to-sleep
 * event, and one second after a player falls asleep applies a mission variable if a requirement
 * holds. Start looks for an already registered component and also registers a callback for later
 * assignment, so the area is picked up whichever happens first. OnDestroy removes both the sleep
 * subscription and the assignment callback.
 */
using UnityEngine;
using System;
using System.Collections;

public class DreamMissionCastleAlarmTutorialTrigger : MonoBehaviour
{
    [SerializeField] private string sleepAreaGUIDStr;
    [SerializeField] private MissionCommonComponentRequirement setVarRequirement;
    [SerializeField] private MissionCommonVarSetter varSetter;

    private DreamAlarmClockSleepArea sleepArea;
    private Guid sleepAreaGUID;

    private void Start()
    {
        Guid.TryParse(sleepAreaGUIDStr, out sleepAreaGUID);

        if (UnitySingleton<GUIDComponentManager>.Instance)
        {
            GUIDComponent component = UnitySingleton<GUIDComponentManager>.GetRawInstance().GetFirstGUIDComponent(sleepAreaGUID);
            if (component)
            {
                OnSleepAreaAssigned(component);
            }

            // The callback is registered even when a component was already found. A later
            // assignment for the same GUID then moves the subscription to the new area.
            UnitySingleton<GUIDComponentManager>.GetRawInstance().AddAssignedCallback(sleepAreaGUID, OnSleepAreaAssigned);
        }
    }

    private void OnDestroy()
    {
        if (sleepArea)
        {
            sleepArea.onPlayerGoneToSleep -= OnPlayerGoneToSleep;
        }

        if (UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            UnitySingleton<GUIDComponentManager>.GetRawInstance().RemoveAssignedCallback(sleepAreaGUID, OnSleepAreaAssigned);
        }
    }

    private void OnSleepAreaAssigned(GUIDComponent component)
    {
        DreamAlarmClockSleepArea sleepArea = component.GetComponent<DreamAlarmClockSleepArea>();
        // Components without a DreamAlarmClockSleepArea are ignored and the current subscription
        // is kept.
        if (sleepArea)
        {
            // Drop the old area's subscription first so the sleep handler is not attached to two
            // areas at once.
            if (this.sleepArea)
            {
                this.sleepArea.onPlayerGoneToSleep -= OnPlayerGoneToSleep;
            }

            this.sleepArea = sleepArea;
            this.sleepArea.onPlayerGoneToSleep += OnPlayerGoneToSleep;
        }
    }

    private void OnPlayerGoneToSleep(PlayerController controller)
    {
        StartCoroutine(WaitForEffects());
    }

    private IEnumerator WaitForEffects()
    {
        yield return new WaitForSeconds(1);
        // The requirement is checked one second after the sleep event, so it reflects the state at
        // that moment. With no requirement assigned, the variable is never set.
        if (setVarRequirement && setVarRequirement.IsRequirementsMet())
        {
            varSetter.Apply();
        }
    }
}
