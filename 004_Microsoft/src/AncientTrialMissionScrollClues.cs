/*
 * Keeps a set of scroll clue entries in step with the found and delivered state of the ancient
 * trials mission named by a serialized GUID. On Start it binds to that mission if it is already
 * active, or shows every clue as complete if the mission is finished and no longer active. It also
 * registers a start callback so that a mission starting later binds the same way. While bound,
 * each found or delivered change from the mission refreshes every clue. LitOrderAnimation briefly
 * flashes each pending scroll in a fixed order and then restores the normal display.
 */
using System;
using System.Collections;

using UnityEngine;

public class AncientTrialMissionScrollClues : MonoBehaviour
{
	[SerializeField]
	private AncientTrialMissionScrollCluesData[] scrollClues;

	[SerializeField]
	[WorldMission]
	private string ancientTrialMissionGUIDStr;
	private Guid ancientTrialMissionGUID;

	private WorldMissionWobblyIslandAncientTrials mission;

	void Start()
	{
		// If the string does not parse, no callback is registered and the clues keep whatever
		// state they start with.
		if (Guid.TryParse(ancientTrialMissionGUIDStr, out ancientTrialMissionGUID))
		{
			WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(ancientTrialMissionGUID);
			if (activeMission)
			{
				OnMissionStarted(activeMission);
			}
			else
			{
				if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(ancientTrialMissionGUID))
				{
					// The mission is not bound in this branch, so UpdateFound receives a null
					// mission together with the override flag.
					UpdateScrolls(true);
				}
			}

			UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(ancientTrialMissionGUID, OnMissionStarted);
		}
	}

	void OnDestroy()
	{
		if (UnitySingleton<WorldMissionManager>.InstanceExists)
		{
			UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(ancientTrialMissionGUID, OnMissionStarted);
		}

		// Unhooking here stops the mission's events from calling into this component after it is
		// destroyed.
		UnhookMissionCallbacks();
	}

	private void HookMissionCallbacks()
	{
		if (mission)
		{
			mission.onScrollsDeliveredChanged += OnScrollsDeliveredChanged;
			mission.onScrollsFoundChanged += OnScrollsFoundChanged;
		}
	}

	private void UnhookMissionCallbacks()
	{
		if (mission)
		{
			mission.onScrollsDeliveredChanged -= OnScrollsDeliveredChanged;
			mission.onScrollsFoundChanged -= OnScrollsFoundChanged;
		}
	}

	private void OnMissionStarted(WorldMission inMission)
	{
		mission = inMission as WorldMissionWobblyIslandAncientTrials;
		HookMissionCallbacks();
		UpdateScrolls();
	}

	private void OnScrollsFoundChanged(AncientTrialsScrollChestType scrollChestType, bool bFound)
	{
		UpdateScrolls();
	}

	private void OnScrollsDeliveredChanged(AncientTrialsScrollChestType scrollChestType, bool bDelivered)
	{
		UpdateScrolls();
	}

	/// <summary>
	/// With no bound mission and no override nothing changes. Otherwise every entry recomputes its
	/// own found state from the mission and the flag.
	/// </summary>
	private void UpdateScrolls(bool bOverrideComplete = false)
	{
		if (mission || bOverrideComplete)
		{
			for (int i = 0; i < scrollClues.Length; i++)
			{
				scrollClues[i].UpdateFound(mission, bOverrideComplete);
			}
		}
	}

	/// <summary>
	/// Every entry whose chest type matches is changed, not just the first one found.
	/// </summary>
	private void SetLit(AncientTrialsScrollChestType scrollChestType, bool bLit)
	{
		for (int i = 0; i < scrollClues.Length; i++)
		{
			if (scrollClues[i].GetScrollChestType() == scrollChestType)
			{
				scrollClues[i].SetLit(bLit);
			}
		}
	}

	/// <summary>
	/// Each scroll that is neither delivered nor found stays lit for 0.5 s and then unlit for 0.5
	/// s. With all four pending this takes 4 s, and skipped scrolls add no delay. Without a mission
	/// no scroll lights and the final refresh does nothing.
	/// </summary>
	public IEnumerator LitOrderAnimation()
	{
		AncientTrialsScrollChestType[] litOrder = new AncientTrialsScrollChestType[]
		{
			AncientTrialsScrollChestType.ZiplineCave,
			AncientTrialsScrollChestType.FallingRocksCave,
			AncientTrialsScrollChestType.PondCave,
			AncientTrialsScrollChestType.CoinCave,
		};

		for (int i = 0; i < litOrder.Length; i++)
		{
			if (mission && 
				!mission.IsScrollDelivered(litOrder[i]) && 
				!mission.IsScrollFound(litOrder[i]))
			{
				SetLit(litOrder[i], true);
				yield return new WaitForSeconds(0.5f);
				SetLit(litOrder[i], false);
				yield return new WaitForSeconds(0.5f);
			}
		}

		UpdateScrolls();
	}
}
