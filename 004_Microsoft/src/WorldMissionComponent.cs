/*
 * Base for behaviours that react to the WorldMission found on this GameObject or a parent. Awake
 * subscribes the virtual OnMissionCompleted and OnMissionStarted handlers, which subclasses
 * override. A subclass that overrides Awake without calling base.Awake gets no events.
 */
using UnityEngine;

public class WorldMissionComponent : MonoBehaviour
{
    protected WorldMission worldMission;
    protected virtual void Awake()
    {
        worldMission = gameObject.GetComponentInParent<WorldMission>();
        if (worldMission)
        {
            worldMission.onMissionCompleted += OnMissionCompleted;
            worldMission.onMissionStarted += OnMissionStarted;
        }

    }

    protected virtual void OnMissionCompleted(WorldMission worldMission, bool bPreviousCompleted)
    {
    }

    protected virtual void OnMissionStarted(WorldMission worldMission)
    {
    }

    protected virtual void OnEnable()
    {
    }

    protected virtual void OnDisable()
    {
    }

    protected virtual void OnDestroy()
    {
    }
}
