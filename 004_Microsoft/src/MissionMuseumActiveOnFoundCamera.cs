/*
 * Adds a short cutscene to a first completion. Nearby players who are not already in a cutscene
 * are frozen, their minimap is hidden, and their collection counter is prompted and locked. The
 * camera focus then runs, followed by the base object toggling and sound, and a dialog. Half a
 * second later everything is restored. Repeat completions and un-completions skip these steps and
 * only run the base behaviour. Without a museum mission the base runs at once, with no coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MissionMuseumActiveOnFoundCamera : MissionMuseumActiveOnFound {
	[SerializeField] private float playerRadius = 100f;
	[SerializeField] private CameraFocusTransition cameraFocus;
	[SerializeField] private MissionDialogScriptableObject inMusumDialog;
	[SerializeField] private MissionDialogScriptableObject notInMusumDialog;

	protected override void OnComplete(bool bComplete, bool bPreviouslyCompleted) {
		if (!museumMission) {
			base.OnComplete(bComplete, bPreviouslyCompleted);
			return;
		}

		StartCoroutine(OnCompleteEnumerator(bComplete, bPreviouslyCompleted));
	}
	private IEnumerator OnCompleteEnumerator(bool bComplete, bool bPreviouslyCompleted) {
		if (!museumMission) {
			yield break;
		}

		List<PlayerController> controllers = null;
		MissionMuseumCollectionData collectionData = null;
		// controllers and collectionData stay null unless this is a fresh completion, and every
		// later use of them sits behind the same condition.
		if (!bPreviouslyCompleted && bComplete) {
			// Only the first required artifact decides which collection counter is prompted; a
			// missing or unparsable GUID leaves the counter untouched.
			if (requiredArtifactsGUIDs.Length > 0 && Guid.TryParse(requiredArtifactsGUIDs[0], out Guid artifactGUID)) {
				collectionData = museumMission.GetCollectionDataFromArtifact(artifactGUID);
			}
			controllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(transform.position, playerRadius, true);
			// Iterates backwards so RemoveAt does not skip the element after the removed one.
			for (int i = controllers.Count - 1 ; i >= 0 ; i--) {
				if (missionManager.IsPlayingCutscene(controllers[i])) {
					controllers.RemoveAt(i);
					continue;
				}
			}
			for (int i = 0 ; i < controllers.Count ; i++) {
				PlayerController controller = controllers[i];
				if (controller) {
					missionManager.StartCutscene(this, controller, false);

					PlayerControllerInputManager inputManager = controller.GetPlayerControllerInputManager();
					if (inputManager) {
						inputManager.DisableGameplayInput(this);
					}

					controller.SetMinimapVisible(false);

					if (collectionData != null) {
						collectionData.PromptCounter(controller);
						collectionData.LockCounter(this, controller);
					}
				}
			}
			if (cameraFocus) {
				for (int i = 0 ; i < controllers.Count ; i++) {
					if (controllers[i]) {
						controllers[i].SetOwnerCameraFocus(cameraFocus);
					}
				}

				// Waits one second past the focus transition, so the base toggling and sound
				// happen after the camera has arrived.
				yield return new WaitForSeconds(cameraFocus.GetDuration() + 1f);
			}
		}

		base.OnComplete(bComplete, bPreviouslyCompleted);

		if (!bPreviouslyCompleted && bComplete) {
			MissionDialogScriptableObject dialog = null;
			if (bComplete) {
				dialog = inMusumDialog;
			}
			else {
				dialog = notInMusumDialog;
			}
			if (dialog) {
				yield return dialog.PlayDialogLocally(controllers);
			}
		}

		yield return new WaitForSeconds(0.5f);

		if (!bPreviouslyCompleted && bComplete) {
			// Releases everything acquired above, passing this as owner so each disable and lock
			// call is matched.
			for (int i = 0 ; i < controllers.Count ; i++) {
				if (controllers[i]) {
					controllers[i].SetOwnerCameraFocusPrevious();
				}
				missionManager.StopCutscene(this, controllers[i]);
			}

			for (int i = 0 ; i < controllers.Count ; i++) {
				PlayerController controller = controllers[i];
				if (controller) {
					PlayerControllerInputManager inputManager = controller.GetPlayerControllerInputManager();
					if (inputManager) {
						inputManager.EnableGameplayInput(this);
					}
					controller.SetMinimapVisible(true);

					if (collectionData != null) {
						collectionData.UnlockCounter(this, controller);
					}
				}
			}
		}
	}

	protected override void OnDrawGizmosSelected() {
		base.OnDrawGizmosSelected();
		Gizmos.color = Color.white;
		Gizmos.DrawWireSphere(transform.position, playerRadius);
	}
}
