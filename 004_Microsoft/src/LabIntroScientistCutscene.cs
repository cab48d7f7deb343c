/*
 * Plays a one-time intro cutscene for the find-scientists mission when a local player enters this
 * trigger. OnLocalPlayerEnter checks that the active mission has not played its intro yet, gathers
 * the local player controllers within localPlayerRadius and starts PlayDialog for them. PlayDialog
 * wraps the sequence in StartCutscene and EndCutscene, points those players' cameras at the
 * scientist and plays introDialog, with OnPlayedDialogIndex switching the camera at dialog indices
 * 3 and 4. It then returns the cameras to the players and marks the intro as played on the
 * mission.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

public class LabIntroScientistCutscene : WobblyPlayerCharacterTrigger
{
	[SerializeField]
	[WorldMission]
	private string findScientistMissionGUIDStr;
	[SerializeField]
	private float localPlayerRadius = 10f;
	[SerializeField]
	private MissionDialogScriptableObject introDialog;
	[SerializeField]
	private CameraFocusLookAt cameraScientist;
	[SerializeField]
	private CameraFocusLookAt cameraShrinkMachine;

	protected override void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
	{
		base.OnLocalPlayerEnter(playerCharacter);

		// An unparseable GUID string, or a mission that is not active or is not the
		// find-scientists type, leaves the trigger doing nothing.
		if(Guid.TryParse(findScientistMissionGUIDStr, out Guid missionGUID))
		{
			WorldMissionWobblyIslandFindScientists findScientistMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGUID) as WorldMissionWobblyIslandFindScientists;
			if (findScientistMission && !findScientistMission.HasPlayedIntro())
			{
				List<PlayerController> nearbyControllers = new List<PlayerController>();
				List<PlayerController> localControllers = UnitySingleton<GameInstance>.Instance.GetLocalPlayerControllers();
				for (int i = 0; i < localControllers.Count; i++)
				{
					Transform playerCharacterTransform = localControllers[i].GetPlayerTransform();
					// Strict less-than: with radius 10, a player 9.5 away joins the cutscene but
					// one exactly 10 away does not. Controllers without a player transform are
					// skipped.
					if (playerCharacterTransform && Vector3.Distance(transform.position, playerCharacterTransform.position) < localPlayerRadius)
					{
						nearbyControllers.Add(localControllers[i]);
					}
				}

				if (nearbyControllers.Count > 0)
				{
					StartCoroutine(PlayDialog(findScientistMission, nearbyControllers));
				}
			}
		}
	}

	private IEnumerator PlayDialog(WorldMissionWobblyIslandFindScientists mission, List<PlayerController> nearByControllers)
	{
		// This runs even without introDialog, so the cutscene still starts, ends and marks the
		// intro as played.
		UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, nearByControllers, false, false);

		// If we have a dialog, play it
		if (introDialog)
		{
			// If we have an initial camera focus
			if (cameraScientist)
			{
				for (int i = 0; i < nearByControllers.Count; i++)
				{
					if (nearByControllers[i])
					{
						nearByControllers[i].SetOwnerCameraFocus(cameraScientist, true);
					}
				}

				// Holds on the scientist shot for the camera's own duration before the first line
				// of dialog.
				yield return new WaitForSeconds(cameraScientist.GetDuration());
			}

			// Play Initial Dialog
			yield return introDialog.PlayDialogLocally(nearByControllers, OnPlayedDialogIndex);

			// Reset Camera Focus
			for (int i = 0; i < nearByControllers.Count; i++)
			{
				if (nearByControllers[i])
				{
					nearByControllers[i].SetOwnerCameraFocusPlayer();
				}
			}
		}

		// The intro is recorded only after the cutscene ends. The mission is null-checked again
		// because the Unity object may have been destroyed during the coroutine.
		UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, nearByControllers);
		if (mission)
		{
			mission.PlayedIntro();
		}
	}

	/// <summary>
	/// PlayDialogLocally calls this with the index of each dialog line. Only indices 3 and 4 move
	/// the camera; every other index ends at once.
	/// </summary>
	private IEnumerator OnPlayedDialogIndex(int dialogIndex, List<PlayerController> nearByControllers)
	{
		switch (dialogIndex)
		{
			case 3:
				// Change Camera focus for ShrinkMachine
				if (cameraShrinkMachine)
				{
					for (int i = 0; i < nearByControllers.Count; i++)
					{
						if (nearByControllers[i])
						{
							nearByControllers[i].SetOwnerCameraFocus(cameraShrinkMachine, true);
						}
					}

					yield return new WaitForSeconds(cameraShrinkMachine.GetDuration());
				}
				break;
			case 4:
				// Back Camera focus
				if (cameraScientist)
				{
					for (int i = 0; i < nearByControllers.Count; i++)
					{
						if (nearByControllers[i])
						{
							nearByControllers[i].SetOwnerCameraFocus(cameraScientist, true);
						}
					}

					yield return new WaitForSeconds(cameraScientist.GetDuration());
				}
				break;
		}
	}

	/// <summary>
	/// Draws the localPlayerRadius sphere in the editor so the range check can be seen.
	/// </summary>
	private void OnDrawGizmos()
	{
		Gizmos.color = Color.white;
		Gizmos.DrawWireSphere(transform.position, localPlayerRadius);
	}
}
