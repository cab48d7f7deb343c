/*
 * Handles interaction with the lead scientist, playing one of two dialogs depending on progress in
 * the find-scientists mission. OnInteract and HasDialog apply the same rules: a completed mission
 * gives foundAllDialog, and an active mission whose leader intro has run gives
 * alreadySpokenDialog. Because of this, the interaction is offered only when OnInteract would find
 * a dialog. Each dialog runs in a coroutine tracked per PlayerController.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

public class LabLeaderScientist : ActionInteract
{
	[SerializeField]
	private MissionDialogScriptableObject alreadySpokenDialog;
	[SerializeField]
	private MissionDialogScriptableObject foundAllDialog;
	[SerializeField]
	[WorldMission]
	private string findScientistMissionGuidStr;

	/// <summary>
	/// Allows one running dialog per controller. The entry is removed when its dialog finishes, so
	/// a controller cannot start a second dialog on top of the first.
	/// </summary>
	private Dictionary<PlayerController, Coroutine> coroutines = new Dictionary<PlayerController, Coroutine>();

	protected override void OnInteract(PlayerController playerController)
	{
		if (coroutines.ContainsKey(playerController))
			return;

		// Stays null when the GUID does not parse or neither mission state applies, and then
		// nothing is started.
		MissionDialogScriptableObject desiredDialog = null;
		if(Guid.TryParse(findScientistMissionGuidStr, out Guid missionGUID))
		{
			if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGUID))
			{
				desiredDialog = foundAllDialog;
			}
			else
			{
				WorldMissionWobblyIslandFindScientists findScientistMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGUID) as WorldMissionWobblyIslandFindScientists;
				if (findScientistMission && findScientistMission.HasLeaderInitial())
				{
					desiredDialog = alreadySpokenDialog;
				}
			}
		}

		if (desiredDialog)
		{
			coroutines.Add(playerController, StartCoroutine(Play(desiredDialog, playerController)));
		}
	}

	/// <summary>
	/// Must stay in step with the dialog selection in OnInteract, because IsAvaliableToEnter uses
	/// it to decide whether interaction is offered.
	/// </summary>
	private bool HasDialog()
	{
		if (Guid.TryParse(findScientistMissionGuidStr, out Guid missionGUID))
		{
			if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGUID))
			{
				return true;
			}
			else
			{
				WorldMissionWobblyIslandFindScientists findScientistMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGUID) as WorldMissionWobblyIslandFindScientists;
				if (findScientistMission && findScientistMission.HasLeaderInitial())
				{
					return true;
				}
			}
		}

		return false;
	}

	private IEnumerator Play(MissionDialogScriptableObject dialog, PlayerController playerController)
	{
		// Plays for this one controller only, with no per-index callback.
		yield return dialog.PlayDialogLocally(new List<PlayerController>(){ playerController }, null);
		coroutines.Remove(playerController);
	}

	public override bool IsAvaliableToEnter(PlayerController playerController)
	{
		return base.IsAvaliableToEnter(playerController) && HasDialog();
	}
}
