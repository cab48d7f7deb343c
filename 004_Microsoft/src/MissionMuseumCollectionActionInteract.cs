/*
 * Plays an interaction sequence at a museum exhibit for the player who interacts. It runs only if
 * a museum mission is active or completed and the player is not already in a cutscene. It starts a
 * cutscene, freezes input, hides the minimap and locks the counter of the first entry's
 * collection. Then, for each entry in order, it moves the camera and plays a dialog chosen by
 * whether that artifact has been found. Afterwards it restores input, minimap, counter and the
 * player's earlier camera, and ends the cutscene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class MuseumCollectionInteract {
	[MuseumArtifact] public string artifactGUIDStr;
	public CameraFocusTransition cameraFocus;
	public MissionDialogScriptableObject inMusumDialog;
	public MissionDialogScriptableObject notInMuseumDialog;
}
public class MissionMuseumCollectionActionInteract : ActionInteract
{
	[SerializeField] private MuseumCollectionInteract[] collections;

	private IEnumerator Interact(PlayerController playerController)
	{
		if (!playerController || collections == null || UnitySingleton<WorldMissionManager>.Instance == null)
		{
			yield break;
		}
		// Prefers an active museum mission and falls back to a completed one, so exhibits keep
		// working after the mission ends.
		WorldMissionMuseum museumMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionMuseum>();
		if (!museumMission)
		{
			museumMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstCompletedMissionByType<WorldMissionMuseum>();
			if (!museumMission)
			{
				yield break;
			}
		}
		if (UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerController))
		{
			yield break;
		}
		UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, playerController, false);
		MissionMuseumCollectionData collectionData = null;

		// A one-element list, because PlayDialogLocally takes a list of controllers.
		List<PlayerController> controllers = new List<PlayerController>();
		controllers.Add(playerController);

		if (collections.Length > 0 && Guid.TryParse(collections[0].artifactGUIDStr, out Guid artifactGUID)) {
			collectionData = museumMission.GetCollectionDataFromArtifact(artifactGUID);
		}

		for (int i = 0; i < controllers.Count; i++)
		{
			PlayerController controller = controllers[i];
			if (controller)
			{
				PlayerControllerInputManager inputManager = controller.GetPlayerControllerInputManager();
				if (inputManager)
				{
					inputManager.DisableGameplayInput(this);
				}
				controller.SetMinimapVisible(false);

				if (collectionData != null) {
					collectionData.PromptCounter(controller);
					collectionData.LockCounter(this, controller);
				}
			}
		}
		int index = 0;
		// Captured before any focus change, so the player's original camera can be put back at the
		// end.
		CameraFocus targetCamera = playerController.GetCurrentCameraFocus();
		while(index < this.collections.Length) {
			MuseumCollectionInteract collectionInteract = this.collections[index];
			if (collectionInteract.cameraFocus) {
				playerController.SetOwnerCameraFocus(collectionInteract.cameraFocus);
				yield return new WaitForSeconds(collectionInteract.cameraFocus.GetDuration());
			}

			if(Guid.TryParse(collectionInteract.artifactGUIDStr, out Guid interactArtifactGUID) && museumMission) {
				MissionDialogScriptableObject dialog = null;
				if (museumMission.HasFound(interactArtifactGUID)) {
					dialog = collectionInteract.inMusumDialog;
				} else {
					dialog = collectionInteract.notInMuseumDialog;
				}

				if (dialog) {
					yield return dialog.PlayDialogLocally(controllers);
				}
			}

			index++;
		}

		for (int i = 0; i < controllers.Count; i++)
		{
			PlayerController controller = controllers[i];
			if (controller)
			{
				PlayerControllerInputManager inputManager = controller.GetPlayerControllerInputManager();
				if (inputManager)
				{
					inputManager.EnableGameplayInput(this);
				}
				controller.SetMinimapVisible(true);

				if (collectionData != null) {
					collectionData.UnlockCounter(this, controller);
				}
			}
		}

		if(playerController && targetCamera) {
			playerController.SetOwnerCameraFocus(targetCamera);
		}
		UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, playerController);
	}
	protected override void OnInteract(PlayerController playerController)
	{
		StartCoroutine(Interact(playerController));
	}
	public override bool IsAvaliableToEnter(PlayerController playerController)
	{
		// Uses the same active-or-completed lookup as Interact, so the interaction is offered only
		// when Interact's mission check would succeed.
		return base.IsAvaliableToEnter(playerController) && UnitySingleton<WorldMissionManager>.Instance && (UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionMuseum>() || UnitySingleton<WorldMissionManager>.Instance.GetFirstCompletedMissionByType<WorldMissionMuseum>());
	}
}
