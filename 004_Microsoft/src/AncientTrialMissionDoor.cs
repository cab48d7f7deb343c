/*
 * Controls whether a transition door can be used and whether its animator shows it lit, following
 * the trials mission's hat delivery. Start reads the mission state once, registers for later
 * mission starts, and plugs IsDoorInteractable into the interact action's check. Hooking a started
 * mission subscribes to onDeliveredHat, which turns the door lit and usable. OnDestroy removes
 * both the event and the start callback.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class AncientTrialMissionDoor : MonoBehaviour
{
    [SerializeField]
    [WorldMission]
    private string ancientMissionGUIDStr;
    [SerializeField]
    private TransitionDoorActionInteract actionInteract;
    [SerializeField]
    private Animator animator;

    private System.Guid ancientMissionGUID;
    private WorldMissionWobblyIslandAncientTrials mission;
    private bool bDoorInteractable;

    private void Start()
    {
        // If the GUID fails to parse, bDoorInteractable keeps its default false and the door stays
        // unusable.
        if (System.Guid.TryParse(ancientMissionGUIDStr, out ancientMissionGUID))
        {
            // A completed mission counts as hat delivered, so the door is lit and usable without
            // hooking any mission.
            if (WorldMissionManager.Instance.IsMissionCompleted(ancientMissionGUID))
            {
                OnDeliveredHat();
            }
            else
            {
                WorldMission activeMission = WorldMissionManager.Instance.GetActiveMission(ancientMissionGUID);
                if (activeMission)
                {
                    OnMissionStarted(activeMission);
                }
            }

            WorldMissionManager.Instance.AddStartCallback(ancientMissionGUID, OnMissionStarted);
        }

        if (actionInteract)
        {
            actionInteract.isInteractable.AddCallback(IsDoorInteractable);
        }
    }

    private void OnDestroy()
    {
        UnhookMissionCallbacks();

        // Guarded because the manager may no longer exist while this object is being destroyed.
        if (WorldMissionManager.InstanceExists)
        {
            WorldMissionManager.Instance.RemoveStartCallback(ancientMissionGUID, OnMissionStarted);
        }
    }

    private void OnMissionStarted(WorldMission mission)
    {
        this.mission = mission as WorldMissionWobblyIslandAncientTrials;

        HookMissionCallbacks();
    }

    /// <summary>
    /// Subscribes first and then applies the current state, so a delivery after this call is still
    /// caught.
    /// </summary>
    private void HookMissionCallbacks()
    {
        if (mission)
        {
            mission.onDeliveredHat += OnDeliveredHat;

            if (mission.HasDeliveredHat())
            {
                OnDeliveredHat();
            }
            else
            {
                OnNotDeliveredHat();
            }
        }
    }

    private void UnhookMissionCallbacks()
    {
        if (mission)
        {
            mission.onDeliveredHat -= OnDeliveredHat;
        }
    }

    private void OnDeliveredHat()
    {
        bDoorInteractable = true;
        if (animator)
        {
            animator.SetBool("bLit", true);
        }
    }

    private void OnNotDeliveredHat()
    {
        bDoorInteractable = false;
        if (animator)
        {
            animator.SetBool("bLit", false);
        }
    }

    /// <summary>
    /// Ignores which player asks: every player sees the same flag.
    /// </summary>
    private bool IsDoorInteractable(PlayerController playerController)
    {
        return bDoorInteractable;
    }
}
