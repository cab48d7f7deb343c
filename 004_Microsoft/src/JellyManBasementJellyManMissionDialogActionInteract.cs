/*
 * Picks which mission dialog to play when a player interacts, based on how far a world mission has
 * progressed; the mission is identified by a GUID string. OnInteract plays the completed dialog
 * for a finished mission. Otherwise it walks the active basement mission's stages in a fixed order
 * and plays the dialog for the first unmet stage. Every dialog goes through
 * WorldMissionManager.PlaySimpleCutscene with jellyManCamera and only the interacting player. Most
 * stages also pass a callback that takes a dialog index and the players, and yields a camera move
 * or cutscene for particular indices. IsAvaliableToEnter admits players only while that mission is
 * completed or active.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

public class JellyManBasementJellyManMissionDialogActionInteract : ActionInteract
{
	[SerializeField]
	[WorldMission]
	private string missionGUIDStr;

	[SerializeField]
	private MissionDialogScriptableObject collectingJellyDialog;

	[SerializeField]
	private MissionDialogScriptableObject findingWheelsDialog;

	[SerializeField]
	private MissionDialogScriptableObject engineTestDialog;

	[SerializeField]
	private MissionDialogScriptableObject jelliesIntoConveyorDialog;

	[SerializeField]
	private MissionDialogScriptableObject preBuiltJellyCarDialog;

	[SerializeField]
	private MissionDialogScriptableObject steeringWheelFindingDialog;

	[SerializeField]
	private MissionDialogScriptableObject completedDialog;

	[SerializeField]
	private CameraFocusTransition jellyManCamera;

	[SerializeField]
	private CameraFocusTransition doorCamera;

	[SerializeField]
	private CameraFocusTransition houseChuteCamera;

	[SerializeField]
	private CameraFocusTransition basementChuteCamera;

	[SerializeField]
	private CameraFocusTransition conveyerCamera;

	[SerializeField]
	private CameraFocusTransition steeringWheelConveyerCamera;

	[SerializeField]
	private CameraFocusTransition carButtonCamera;

	[SerializeField]
	private JellyManBasementMissionIntro missionIntro;

	protected override void OnInteract(PlayerController playerController)
	{
		// If the GUID string does not parse, interacting does nothing at all.
		if (!Guid.TryParse(missionGUIDStr, out var result))
		{
			return;
		}
		WorldMissionManager instance = UnitySingleton<WorldMissionManager>.Instance;
		// The completed check comes first, so a finished mission always gets the completed dialog
		// and its stage flags are never read.
		if (instance.IsMissionCompleted(result))
		{
			StartCoroutine(PlayDialog(completedDialog, playerController));
			return;
		}
		// If there is no active mission, or it is of a different type, no dialog plays.
		if (instance.GetActiveMission(result) is WorldMissionWobblyIslandJellyManBasement worldMissionWobblyIslandJellyManBasement)
		{
			// The order matters, because the first unmet stage wins and each later check assumes
			// the earlier stages are done. If all six stages are met but the mission is not marked
			// completed, nothing plays.
			if (!worldMissionWobblyIslandJellyManBasement.HasPlacedAllWheels())
			{
				StartCoroutine(PlayDialog(findingWheelsDialog, playerController, FindingWheelDialogIndexPlayed));
			}
			else if (!worldMissionWobblyIslandJellyManBasement.HasPlacedEngine())
			{
				StartCoroutine(PlayDialog(engineTestDialog, playerController, EngineTestDialogIndexPlayed));
			}
			else if (!worldMissionWobblyIslandJellyManBasement.HasDeliveredJellys())
			{
				StartCoroutine(PlayDialog(collectingJellyDialog, playerController, CollectingJelliesDialogIndexPlayed));
			}
			else if (!worldMissionWobblyIslandJellyManBasement.HasDeliveredJellysConveyor())
			{
				StartCoroutine(PlayDialog(jelliesIntoConveyorDialog, playerController, JelliesIntoConveyorDialogIndexPlayed));
			}
			else if (!worldMissionWobblyIslandJellyManBasement.IsJellyCarBuilt())
			{
				StartCoroutine(PlayDialog(preBuiltJellyCarDialog, playerController, JellyCarNotBuiltDialogIndexPlayed));
			}
			else if (!worldMissionWobblyIslandJellyManBasement.HasPlacedSteeringWheel())
			{
				StartCoroutine(PlayDialog(steeringWheelFindingDialog, playerController, SteeringWheelFindingDialogIndexPlayed));
			}
		}
	}

	/// <summary>
	/// Index 1 moves to the car button camera. Any other index, or a missing camera, gives an empty
	/// sequence.
	/// </summary>
	private IEnumerator JellyCarNotBuiltDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
	{
		if (dialogIndex == 1 && carButtonCamera)
		{
			yield return carButtonCamera.SetToCamera(controllers);
		}
	}

	private IEnumerator SteeringWheelFindingDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
	{
		if (dialogIndex == 1 && steeringWheelConveyerCamera)
		{
			yield return steeringWheelConveyerCamera.SetToCamera(controllers);
		}
	}

	private IEnumerator CollectingJelliesDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
	{
		if (dialogIndex == 1 && houseChuteCamera)
		{
			yield return houseChuteCamera.SetToCamera(controllers);
		}
	}

	/// <summary>
	/// Index 1 shows the basement chute and index 2 shows the conveyor. A missing camera skips only
	/// its own step.
	/// </summary>
	private IEnumerator JelliesIntoConveyorDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
	{
		switch (dialogIndex)
		{
		case 1:
			if (basementChuteCamera)
			{
				yield return basementChuteCamera.SetToCamera(controllers);
			}
			break;
		case 2:
			if (conveyerCamera)
			{
				yield return conveyerCamera.SetToCamera(controllers);
			}
			break;
		}
	}

	/// <summary>
	/// Unlike the other callbacks, this one reacts at index 2 rather than 1.
	/// </summary>
	private IEnumerator EngineTestDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
	{
		if (dialogIndex == 2 && doorCamera)
		{
			yield return doorCamera.SetToCamera(controllers);
		}
	}

	/// <summary>
	/// At index 1 this plays the mission intro's wheel appear cutscene instead of a single camera
	/// move.
	/// </summary>
	private IEnumerator FindingWheelDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
	{
		if (dialogIndex == 1 && missionIntro)
		{
			yield return missionIntro.WheelAppearCutscene(controllers);
		}
	}

	/// <summary>
	/// Shared wrapper for every dialog. playedDialogIndex defaults to null, which the completed
	/// dialog relies on because it has no per-index steps.
	/// </summary>
	private IEnumerator PlayDialog(MissionDialogScriptableObject dialog, PlayerController playerController, Func<int, List<PlayerController>, IEnumerator> playedDialogIndex = null)
	{
		yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, new List<PlayerController> { playerController }, jellyManCamera, dialog, playedDialogIndex);
	}

	/// <summary>
	/// Needs the base check plus a parsable GUID whose mission is either completed or active as the
	/// basement type; every other case returns false.
	/// </summary>
	public override bool IsAvaliableToEnter(PlayerController playerController)
	{
		if (!base.IsAvaliableToEnter(playerController))
		{
			return false;
		}
		if (Guid.TryParse(missionGUIDStr, out var result))
		{
			if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(result))
			{
				return true;
			}
			if (UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(result) is WorldMissionWobblyIslandJellyManBasement)
			{
				return true;
			}
		}
		return false;
	}
}
