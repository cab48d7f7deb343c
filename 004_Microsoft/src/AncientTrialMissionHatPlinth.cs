/*
 * Shows a hat object on a plinth once the trials mission reports the hat delivered, and hides it
 * before then. Start registers for mission starts, then either treats a completed mission as
 * delivered or hooks the active one. Hooking subscribes to onDeliveredHat and applies the current
 * state at once. OnDestroy drops the start callback and the subscription.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class AncientTrialMissionHatPlinth : MonoBehaviour
{
    [SerializeField]
    [WorldMission]
    private string ancientMissionGUIDStr;
    [SerializeField]
    private GameObject hatGameObject;

    private System.Guid ancientMissionGUID;
    private WorldMissionWobblyIslandAncientTrials activeMission;

    private void Start()
    {
        if(System.Guid.TryParse(ancientMissionGUIDStr, out ancientMissionGUID))
        {
            WorldMissionManager.Instance.AddStartCallback(ancientMissionGUID, OnMissionStarted);

            // With a completed mission no event is hooked; the hat is simply shown.
            if(WorldMissionManager.Instance.IsMissionCompleted(ancientMissionGUID))
            {
                OnPlayedTrialDoorCutscene();
            }
            else
            {
                WorldMission world = WorldMissionManager.Instance.GetActiveMission(ancientMissionGUID);
                if(world)
                {
                    OnMissionStarted(world);
                }
            }
        }
    }

    private void OnDestroy()
    {
        if (WorldMissionManager.InstanceExists)
        {
            WorldMissionManager.Instance.RemoveStartCallback(ancientMissionGUID, OnMissionStarted);
        }
        UnhookMissionCallbacks();
    }

    private void OnMissionStarted(WorldMission mission)
    {
        activeMission = mission as WorldMissionWobblyIslandAncientTrials;

        HookMissionCallbacks();
    }

    private void HookMissionCallbacks()
    {
        if (activeMission)
        {
            // OnPlayedTrialDoorCutscene is driven by onDeliveredHat, so the hat appears when
            // delivery is reported.
            activeMission.onDeliveredHat += OnPlayedTrialDoorCutscene;

            if (activeMission.HasDeliveredHat())
            {
                OnPlayedTrialDoorCutscene();
            }
            else
            {
                OnNotPlayedTrialDoorCutscene();
            }
        }
    }

    private void UnhookMissionCallbacks()
    {
        if (activeMission)
        {
            activeMission.onDeliveredHat -= OnPlayedTrialDoorCutscene;
        }
    }

    private void OnPlayedTrialDoorCutscene()
    {
        if(hatGameObject)
        {
            hatGameObject.SetActive(true);
        }
    }

    private void OnNotPlayedTrialDoorCutscene()
    {
        if(hatGameObject)
        {
            hatGameObject.SetActive(false);
        }
    }
}
