/*
 * Runs the intro cutscene for the UFO-building mission the first time a local player enters the
 * trigger. It plays only if the mission is active and has not played its initial part. Nearby
 * players, plus the one who entered, are put in a cutscene and the dialog plays, with camera cuts
 * at set line indices. The cutscene then ends and the mission's Initial is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MountainBaseUFOMissionInitial : MonoBehaviour {
	[SerializeField] private WobblyPlayerCharacterTrigger characterTrigger;
	[SerializeField,WorldMission] private string ufoMissionGUIDStr;
	[SerializeField] private PlayerControllersRadius cutsceneRadius;
	[SerializeField] private MissionDialogScriptableObject initialDialog;
	[SerializeField] private CameraFocusLookAt securityGuardCamera;
	[SerializeField] private CameraFocusLookAt scientistCamera;
	[SerializeField] private CameraFocusLookAt whiteboardCamera;

	/// <summary>
	/// Non-null while the cutscene runs; it blocks a second start until PlayCutscene clears it at
	/// the end.
	/// </summary>
	private Coroutine cutsceneCoroutine;

	private void Awake() {
		characterTrigger.onFirstLocalPlayerEnter += OnFirstLocalPlayerEnter;
	}

	private void OnFirstLocalPlayerEnter(PlayerCharacter playerCharacter) {
		if (Guid.TryParse(ufoMissionGUIDStr, out Guid missionGUID)) {
			WorldMissionWobblyIslandBuildUFO ufoMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGUID) as WorldMissionWobblyIslandBuildUFO;
			if (ufoMission && !ufoMission.HasPlayedInitial()) {
				this.PlayInitial(ufoMission, playerCharacter.GetPlayerController());
			}
		}
	}

	private void PlayInitial(WorldMissionWobblyIslandBuildUFO buildUFOMission, PlayerController playerController) {
		if (!cutsceneRadius || cutsceneCoroutine != null) {
			return;
		}
		List<PlayerController> nearbyControllers = cutsceneRadius.GetPlayerControllers(true);
		// Adds the triggering player even when they are outside the radius, so they are included
		// in the cutscene.
		if (!nearbyControllers.Contains(playerController)) {
			nearbyControllers.Add(playerController);
		}
		if (nearbyControllers.Count > 0) {
			this.cutsceneCoroutine = StartCoroutine(this.PlayCutscene(nearbyControllers, buildUFOMission));
		}
	}

	private IEnumerator PlayCutscene(List<PlayerController> nearbyControllers, WorldMissionWobblyIslandBuildUFO buildUFOMission) {
		UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, nearbyControllers);

		if (initialDialog) {
			if (securityGuardCamera) {
				// Sets the guard camera before the dialog starts, so a view is in place before the
				// per-line callback runs.
				securityGuardCamera.SetToCamera(nearbyControllers);
			}

			yield return initialDialog.PlayDialogLocally(nearbyControllers, this.OnInitialPlayedDialogIndex);
		}

		UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, nearbyControllers);

		if (buildUFOMission) {
			buildUFOMission.Initial();
		}

		cutsceneCoroutine = null;
	}

	private IEnumerator OnInitialPlayedDialogIndex(int dialogIndex, List<PlayerController> nearbyControllers)
	{
		// Called by the dialog with each line's index. Only indices 0, 2, 6 and 7 change the
		// camera; other lines keep the current view.
		switch (dialogIndex)
		{
			case 0:
				if (securityGuardCamera)
				{
					yield return securityGuardCamera.SetToCamera(nearbyControllers);
				}
				break;
			case 2:
			case 7:
				if (scientistCamera)
				{
					yield return scientistCamera.SetToCamera(nearbyControllers);
				}
				break;
			case 6:
				if (whiteboardCamera)
				{
					yield return whiteboardCamera.SetToCamera(nearbyControllers);
				}
				break;
		}
	}
}
