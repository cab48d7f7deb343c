/*
 * Plays the engine room dialog through WorldMissionManager.PlaySimpleCutscene, using
 * jellyManCamera and only the interacting player. While roomSystem exists and is not completed, it
 * plays the test dialog with camera moves at certain indices. Otherwise it plays the completed
 * dialog with no callback.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

public class JellyManBasementJellyManMissionEngineRoomDialogActionInteract : ActionInteract
{
	[SerializeField]
	private MissionDialogScriptableObject engineTestDialog;

	[SerializeField]
	private MissionDialogScriptableObject engineTestDialogCompleted;

	[SerializeField]
	private CameraFocusTransition jellyManCamera;

	[SerializeField]
	private JellyManBasementEngineRoomSystem roomSystem;

	[SerializeField]
	private CameraFocusTransition startButtonCamera;

	[SerializeField]
	private CameraFocusTransition controlsCamera;

	protected override void OnInteract(PlayerController playerController)
	{
		// A missing roomSystem falls through to the completed dialog rather than the test dialog.
		if (roomSystem && !roomSystem.IsCompleted())
		{
			StartCoroutine(PlayDialog(engineTestDialog, playerController, EngineTestDialogIndexPlayed));
		}
		else
		{
			StartCoroutine(PlayDialog(engineTestDialogCompleted, playerController));
		}
	}

	/// <summary>
	/// Index 1 moves to the start button camera and index 2 to the controls camera. Other indices,
	/// or missing cameras, yield nothing.
	/// </summary>
	private IEnumerator EngineTestDialogIndexPlayed(int dialogPlayed, List<PlayerController> controllers)
	{
		switch (dialogPlayed)
		{
		case 1:
			if (startButtonCamera)
			{
				yield return startButtonCamera.SetToCamera(controllers);
			}
			break;
		case 2:
			if (controlsCamera)
			{
				yield return controlsCamera.SetToCamera(controllers);
			}
			break;
		}
	}

	private IEnumerator PlayDialog(MissionDialogScriptableObject dialog, PlayerController playerController, Func<int, List<PlayerController>, IEnumerator> playedDialogIndex = null)
	{
		yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, new List<PlayerController> { playerController }, jellyManCamera, dialog, playedDialogIndex);
	}

	/// <summary>
	/// Adds no condition of its own beyond the base availability check.
	/// </summary>
	public override bool IsAvaliableToEnter(PlayerController playerController)
	{
		if (!base.IsAvaliableToEnter(playerController))
		{
			return false;
		}
		return true;
	}
}
