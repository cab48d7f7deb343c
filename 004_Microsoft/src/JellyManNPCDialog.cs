/*
 * Picks the NPC's dialog by mission progress. It uses the before-tutorial dialog until the
 * tutorial is done, and the after-mission dialog once the basement mission is completed. While the
 * basement mission is active and its intro is done, it uses the active-mission dialog, and the
 * after-tutorial dialog otherwise.
 */
using HawkNetworking;
using System;
using UnityEngine;
using UnityEngine.Serialization;

public class JellyManNPCDialog : PlayerNPCDialogTrigger
{
	[SerializeField]
	private NPCDialogScriptableObject beforeTutorialDialog;

	[SerializeField]
	private NPCDialogScriptableObject afterTutorialDialog;

	[SerializeField]
	private NPCDialogScriptableObject afterMissionDialog;

	[SerializeField]
	private NPCDialogScriptableObject activeMissionDialog;

	[SerializeField]
	[WorldMission]
	private string basementMission;

	[SerializeField]
	[WorldMission]
	private string tutorialMission;

	public override void GetOverrideDialog(out NPCDialogScriptableObject dialog, out NPCDialogType dialogType, out bool bReplacePreviousDialog)
	{
		dialogType = NPCDialogType.Normal;
		bReplacePreviousDialog = false;
		// An unparsable tutorial GUID counts as the tutorial being done. An unparsable basement
		// GUID falls back to afterTutorialDialog.
		if (Guid.TryParse(tutorialMission, out var tutorialGuid) && !UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(tutorialGuid))
		{
			dialog = beforeTutorialDialog;
		}
		else if (Guid.TryParse(basementMission, out var basementGuid))
		{
			if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(basementGuid))
			{
				dialog = afterMissionDialog;
				return;
			}
			WorldMissionWobblyIslandJellyManBasement activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission<WorldMissionWobblyIslandJellyManBasement>(basementGuid);
			// An active mission that has not finished its basement intro, or no active mission at
			// all, gets afterTutorialDialog.
			if (activeMission && activeMission.HasCompletedBasementIntro())
			{
				dialog = activeMissionDialog;
			}
			else
			{
				dialog = afterTutorialDialog;
			}
		}
		else
			dialog = afterTutorialDialog;
	}
}
