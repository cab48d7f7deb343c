/*
 * Shows one table scroll object for each scroll the bound ancient trials mission reports as
 * delivered, and hides the rest. Binding at Start follows the same pattern as the clue component:
 * it uses the active mission if there is one, shows everything if the mission is completed, and
 * registers a start callback. Only the delivered-changed event is hooked. A vanish particle plays
 * only when a scroll is newly shown during live play.
 */
using System;

using UnityEngine;

[DisallowMultipleComponent]
public class AncientTrialMissionScrollTable : MonoBehaviour
{
	[SerializeField]
	[WorldMission]
	private string ancientMissionGUIDStr;
	private Guid ancientMissionGUID;

	[SerializeField]
	private GameObject[] scrollGameObjects;

	[SerializeField]
	private BaseParticle vanishParticlePrefab;

	private WorldMissionWobblyIslandAncientTrials mission;

	void Start()
	{
		if (Guid.TryParse(ancientMissionGUIDStr, out ancientMissionGUID))
		{
			WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(ancientMissionGUID);
			if (activeMission)
			{
				OnMissionStarted(activeMission);
			}
			else
			{
				if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(ancientMissionGUID))
				{
					UpdateScrolls(true);
				}
			}

			UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(ancientMissionGUID, OnMissionStarted);
		}
	}

	void OnDestroy()
	{
		if (UnitySingleton<WorldMissionManager>.InstanceExists)
		{
			UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(ancientMissionGUID, OnMissionStarted);
		}

		UnhookMissionCallbacks();
	}

	private void OnMissionStarted(WorldMission inMission)
	{
		mission = inMission as WorldMissionWobblyIslandAncientTrials;
		HookMissionCallbacks();
		UpdateScrolls();
	}

	private void HookMissionCallbacks()
	{
		if (mission)
		{
			mission.onScrollsDeliveredChanged += OnScrollsDeliveredChanged;
		}
	}

	private void UnhookMissionCallbacks()
	{
		if (mission)
		{
			mission.onScrollsDeliveredChanged -= OnScrollsDeliveredChanged;
		}
	}

	private void OnScrollsDeliveredChanged(AncientTrialsScrollChestType scrollChestType, bool bDelivered)
	{
		UpdateScrolls();
	}

	/// <summary>
	/// The override uses int.MaxValue so the limit below becomes the array length and every scroll
	/// shows. Without a mission or override the count stays 0 and all scrolls hide.
	/// </summary>
	private void UpdateScrolls(bool bOverrideComplete = false)
	{
		int deliveredCount = 0;
		if (bOverrideComplete == false)
		{
			if (mission)
			{
				deliveredCount = mission.GetDeliveredScrollsCount();
			}
		}
		else
		{
			deliveredCount = int.MaxValue;
		}

		// For example, with 5 objects and 2 delivered, indices 0 and 1 are shown and indices 2 to
		// 4 are hidden.
		int min = Mathf.Min(deliveredCount, scrollGameObjects.Length);
		int i = 0;
		for (; i < min; i++)
		{
			// Only objects that are not already active get activated, so scrolls that were already
			// visible do not replay the particle.
			if (scrollGameObjects[i] && !scrollGameObjects[i].activeInHierarchy)
			{
				scrollGameObjects[i].SetActive(true);

				// The particle is skipped when showing the completed state, so a finished mission
				// loads without effects.
				if (vanishParticlePrefab && !bOverrideComplete)
				{
					UnitySingleton<ParticleManager>.Instance.PopPlayPush(vanishParticlePrefab, scrollGameObjects[i].transform.position, scrollGameObjects[i].transform.rotation);
				}
			}
		}
		// The loop continues from where the first one stopped, so every slot past the delivered
		// count is hidden.
		for (; i < scrollGameObjects.Length; i++)
		{
			if (scrollGameObjects[i])
			{
				scrollGameObjects[i].SetActive(false);
			}
		}
	}
}
