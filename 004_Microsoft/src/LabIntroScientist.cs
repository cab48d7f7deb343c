/*
 * Chooses the scientist's dialog from the build-UFO mission state and plays it as a simple
 * cutscene for the interacting player; when there is no dialog, the interaction is unavailable.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

/// <summary>
/// Overwriting the default interact functionality of the interact box of the scientist.  Plays dialog depending on the state of the build UFO mission.
/// </summary>
public class LabIntroScientist : ActionInteract {
	[SerializeField]
	[WorldMission]
	private string buildUFOMissionGUIDStr;

	[SerializeField]
	private MissionDialogScriptableObject activeMissionDialog;
	[SerializeField]
	private MissionDialogScriptableObject completedMissionDialog;

	protected override void OnInteract(PlayerController playerController) {
		var dialog = GetDialog();
		if(dialog) {
			StartCoroutine(PlayDialog(dialog, playerController));
		}
	}

	private IEnumerator PlayDialog(MissionDialogScriptableObject dialog, PlayerController playerController) {
		WorldMissionManager missionManager = UnitySingleton<WorldMissionManager>.Instance;

		yield return missionManager.PlaySimpleCutscene(this, new List<PlayerController>() { playerController }, null, dialog);
	}

	public override bool IsAvaliableToEnter(PlayerController playerController) {
		if(!base.IsAvaliableToEnter(playerController)) {
			return false;
		}

		// The dialog converts to bool through Unity's object check, so a null result makes the
		// scientist unavailable.
		return GetDialog();
	}

	private MissionDialogScriptableObject GetDialog() {
		if(Guid.TryParse(buildUFOMissionGUIDStr, out Guid missionGuid)
		   && UnitySingleton<WorldMissionManager>.Instance) {
			// While the mission is active, having the Keys part picks the completed dialog and
			// otherwise the active one. When the mission is not active, only a completed mission
			// gives a dialog.
			if(UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGuid) is WorldMissionWobblyIslandBuildUFO islandBuildUFOMission) {
				if(islandBuildUFOMission.HasCollected(MissionBuildUFOPart.Keys)) {
					return completedMissionDialog;
				}
				else {
					return activeMissionDialog;
				}
			}
			else {
				if(UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGuid)) {
					return completedMissionDialog;
				}
			}
		}

		// Also reached when the GUID doesn't parse or no WorldMissionManager exists.
		return null;
	}
}
