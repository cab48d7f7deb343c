/*
 * Runs the scroll hand-in cutscenes when the first local player enters the delivery trigger. It
 * reads the first active ancient trials mission, stops once the all-delivered scene has been
 * played, and chooses a scene from the GetAllUndeliveriedScrolls count. One scroll gets a random
 * line from foundScrollDialog and two or more get foundMultipleScrollsDialog.
 * DeliverScrollsCutscene marks those scrolls delivered and then calls CheckScrolls again. When the
 * array comes back empty and every scroll is delivered, that second call leads into
 * LastScrollCutscene. deliveredAllScrollsCoroutine keeps a second final scene from starting while
 * one is still running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class AncientTrialMissionScrollDeliver : HawkNetworkSubBehaviour
{
	[SerializeField]
	private WobblyPlayerCharacterTrigger deliverTrigger;

	[SerializeField]
	private PlayerControllersRadius controllersRadius;

	[SerializeField]
	private MissionDialogScriptableObject[] foundScrollDialog;

	[SerializeField]
	private MissionDialogScriptableObject foundMultipleScrollsDialog;

	[SerializeField]
	private MissionDialogScriptableObject lastScrollHandedDialog;

	[SerializeField]
	private CameraFocusTransition scrollTableCamera;

	[SerializeField]
	private CameraFocusTransition guyCamera;

	private Coroutine deliveredAllScrollsCoroutine;

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		if (deliverTrigger)
		{
			deliverTrigger.onFirstLocalPlayerEnter += OnFirstLocalPlayerEnteredDeliverTrigger;
		}
	}

	void OnFirstLocalPlayerEnteredDeliverTrigger(PlayerCharacter playerCharacter)
	{
		CheckScrolls();
	}

	private void CheckScrolls()
	{
		WorldMissionWobblyIslandAncientTrials mission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandAncientTrials>();
		
		if (mission && !mission.HasPlayedAllScrollsDelivered())
		{
			AncientTrialsScrollChestType[] undeliveriedScrolls = mission.GetAllUndeliveriedScrolls();

			switch (undeliveriedScrolls.Length)
			{
				case 0:
					// An empty array alone is not enough; HasDeliveredAllScrolls must also hold
					// before the final scene starts.
					if (mission.HasDeliveredAllScrolls() && deliveredAllScrollsCoroutine == null)
					{
						deliveredAllScrollsCoroutine = StartCoroutine(LastScrollCutscene());
					}
					break;
				
				case 1:
					if (foundScrollDialog.Length > 0)
					{
						// The integer Random.Range excludes its maximum, so three dialogs give an
						// index of 0, 1 or 2. The length check above keeps this from running on an
						// empty array.
						MissionDialogScriptableObject selectedMissionDialog = foundScrollDialog[UnityEngine.Random.Range(0, foundScrollDialog.Length)];
						StartCoroutine(DeliverScrollsCutscene(undeliveriedScrolls, mission, selectedMissionDialog));
					}
					break;
				
				default:
					// This covers two or more scrolls. A missing multiple-scroll dialog only skips
					// the dialog step inside the cutscene.
					StartCoroutine(DeliverScrollsCutscene(undeliveriedScrolls, mission, foundMultipleScrollsDialog));
					break;
			}
		}
	}

	private IEnumerator LastScrollCutscene()
	{
		if (deliverTrigger && controllersRadius)
		{
			List<PlayerController> nearbyControllers = controllersRadius.GetPlayerControllers(true);
			// StartCutscene is called even when the list is empty, and EndCutscene below always
			// balances it.
			UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, nearbyControllers, false, false);

			if (nearbyControllers.Count > 0)
			{
				if (guyCamera)
				{
					yield return guyCamera.SetToCamera(nearbyControllers);
				}

				if (lastScrollHandedDialog)
				{
					yield return lastScrollHandedDialog.PlayDialogLocally(nearbyControllers, OnLastScrollDialogIndexPlayed);
				}

				// The mission is looked up again after the camera and dialog waits instead of
				// reusing one captured earlier.
				WorldMissionWobblyIslandAncientTrials curMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandAncientTrials>();
				if (curMission)
				{
					// This is reached only when someone was nearby. With nobody in range the flag
					// stays unset, so a later entry into the trigger can play the scene again.
					curMission.PlayedAllScrollsDelivered();
				}
			}

			UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, nearbyControllers);
		}

		// The handle is cleared on every exit path, including when the trigger or radius is
		// missing, so a later check can start the scene again.
		deliveredAllScrollsCoroutine = null;
	}

	/// <summary>
	/// This per-line callback for the final dialog does nothing except wait one frame.
	/// </summary>
	private IEnumerator OnLastScrollDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
	{
		yield return null;
	}

	private IEnumerator DeliverScrollsCutscene(AncientTrialsScrollChestType[] undeliveriedScrolls, WorldMissionWobblyIslandAncientTrials mission, MissionDialogScriptableObject missionDialog)
	{
		if (deliverTrigger && controllersRadius)
		{
			List<PlayerController> nearbyControllers = controllersRadius.GetPlayerControllers(true);
			UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, nearbyControllers, false, false);

			if (scrollTableCamera)
			{
				yield return scrollTableCamera.SetToCamera(nearbyControllers);
			}

			if (mission)
			{
				for (int i = 0; i < undeliveriedScrolls.Length; i++)
				{
					// The scrolls are marked delivered after the table camera move and before the
					// dialog plays.
					mission.SetScrollDelivered(undeliveriedScrolls[i], true);
				}
			}

			if (missionDialog)
			{
				yield return missionDialog.PlayDialogLocally(nearbyControllers);
			}

			UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, nearbyControllers);

			// The follow-up check runs only inside this branch, after the cutscene has ended. If
			// the delivery emptied the list, it moves on to the final scene.
			CheckScrolls();
		}
	}
}
