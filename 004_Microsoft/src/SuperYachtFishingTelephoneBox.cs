/*
 * Unlocks a telephone box for local players only after the super yacht mission has been completed,
 * and shows the availability object while unlocked. On network start it applies the mission's
 * current state and then subscribes to start and completion callbacks. A restart locks the box
 * again, and a completion unlocks it.
 */
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(TelephoneBox))]
public class SuperYachtFishingTelephoneBox : HawkNetworkSubBehaviour
{
    [SerializeField, WorldMissionAttribute] string superYachtMissionGuidStr;
    [SerializeField] GameObject avaliableGameObject;

    System.Guid superYachtMissionGuid;
    bool bUnlocked = false;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (System.Guid.TryParse(superYachtMissionGuidStr, out superYachtMissionGuid))
        {
            WorldMission mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(superYachtMissionGuid);

            if (mission)
            {
                // Started is applied before completed, so a mission that reports both ends up
                // unlocked.
                OnMissionStarted(mission);
            }

            if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(superYachtMissionGuid))
            {
                OnMissionCompleted(null);
            }

            UnitySingleton<WorldMissionManager>.Instance.AddCompleteCallback(superYachtMissionGuid, OnMissionCompleted);
            UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(superYachtMissionGuid, OnMissionStarted);
        }

        // Adds this check to the interact's permission callbacks, so ActionEnterExitInteract is
        // needed on this object.
        GetComponent<ActionEnterExitInteract>().isAllowedToInteract.AddCallback(IsAllowedToInteract);
    }

    void OnDestroy()
    {
        // Unsubscribes only while the mission manager still exists.
        if (UnitySingleton<WorldMissionManager>.InstanceExists)
        {
            UnitySingleton<WorldMissionManager>.Instance.RemoveCompleteCallback(superYachtMissionGuid, OnMissionCompleted);
            UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(superYachtMissionGuid, OnMissionStarted);
        }
    }

    void OnMissionCompleted(WorldMission worldMission)
    {
        bUnlocked = true;

        if (avaliableGameObject)
        {
            avaliableGameObject.SetActive(true);
        }
    }

    void OnMissionStarted(WorldMission worldMission)
    {
        bUnlocked = false;

        if (avaliableGameObject)
        {
            avaliableGameObject.SetActive(false);
        }
    }

    bool IsAllowedToInteract(PlayerController controller)
    {
        // A null or non-local controller is always allowed; only local players depend on
        // bUnlocked.
        return !controller || !controller.IsLocal() || bUnlocked;
    }
}
