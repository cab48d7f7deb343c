/*
 * Controls whether a transition door can be used, based on the ancient trials mission reaching its
 * post-completed stage. The door is usable and its animator's bLit is set when the mission is
 * already completed at Start or reports HasPostCompletedTrials. Otherwise both stay off until
 * onPostCompletedTrials fires. The door's interact check reads that flag.
 */
using System;

using UnityEngine;

[DisallowMultipleComponent]
public class AncientTrialRaceMissionDoor : MonoBehaviour
{
	[SerializeField]
	[WorldMission]
	private string ancientMissionGUIDStr;
	private Guid ancientMissionGUID;

	[SerializeField]
	private TransitionDoorActionInteract actionInteract;

	[SerializeField]
	private Animator animator;

	private WorldMissionWobblyIslandAncientTrials mission;

	private bool bDoorInteractable;

	private void Start()
	{
		if (Guid.TryParse(ancientMissionGUIDStr, out ancientMissionGUID))
		{
			// Completion is checked before the active mission, so a finished mission unlocks the
			// door without ever binding to it.
			if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(ancientMissionGUID))
			{
				OnPostCompletedTrials();
			}
			else
			{
				WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(ancientMissionGUID);
				if (activeMission)
				{
					OnMissionStarted(activeMission);
				}
			}

			// The start callback is registered in both cases, so a mission that starts or restarts
			// later is still bound.
			UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(ancientMissionGUID, OnMissionStarted);
		}

		if (actionInteract)
		{
			actionInteract.isInteractable.AddCallback(IsDoorInteractable);
		}
	}

	private void OnDestroy()
	{
		UnhookMissionCallbacks();
		
		if (UnitySingleton<WorldMissionManager>.InstanceExists)
		{
			UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(ancientMissionGUID, OnMissionStarted);
		}
	}

	private void OnMissionStarted(WorldMission inMission)
	{
		mission = inMission as WorldMissionWobblyIslandAncientTrials;
		HookMissionCallbacks();
	}

	private void HookMissionCallbacks()
	{
		if (mission)
		{
			mission.onPostCompletedTrials += OnPostCompletedTrials;
			
			// Binding applies the current state immediately, because the event alone would miss a
			// stage that was reached before binding.
			if (mission.HasPostCompletedTrials())
			{
				OnPostCompletedTrials();
			}
			else
			{
				OnNotPostCompletedTrials();
			}
		}
	}

	private void UnhookMissionCallbacks()
	{
		if (mission)
		{
			mission.onPostCompletedTrials -= OnPostCompletedTrials;
		}
	}

	private void OnPostCompletedTrials()
	{
		bDoorInteractable = true;
		
		if (animator)
		{
			animator.SetBool("bLit", true);
		}
	}
	
	private void OnNotPostCompletedTrials()
	{
		bDoorInteractable = false;
		
		if (animator)
		{
			animator.SetBool("bLit", false);
		}
	}

	/// <summary>
	/// The player is ignored; until some mission state is applied the flag stays false, so the door
	/// starts locked.
	/// </summary>
	private bool IsDoorInteractable(PlayerController playerController)
	{
		return bDoorInteractable;
	}
}
