/*
 * Starts the lead scientist's first greeting when the first local player enters this trigger, once
 * per mission. OnFirstLocalPlayerEnter checks that the active find-scientists mission has not had
 * its leader intro, gathers the local controllers within initialPlayerDistance, marks the intro on
 * the mission and runs InitialDialogEnumerator. PlayDialogIndex reacts to dialog line indices by
 * starting and stopping the wave of the leader NPC, which it finds by GUID. It also moves the
 * players' cameras between the look-at and notepad shots, and afterwards the cameras return to the
 * players.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

public class LabLeaderScientistInitial : WobblyPlayerCharacterTrigger
{
	[SerializeField]
	[WorldMission]
	private string findScientistMissionGUIDStr;
	[SerializeField]
	private float initialPlayerDistance = 50f;
	/// <summary>
	/// Parsed on each use. If parsing fails, the wave steps are skipped and only the camera steps
	/// run.
	/// </summary>
	[SerializeField]
	private string leaderNPCGUIDStr = "4ec40148-54f4-4e83-9fcf-17554e8504bb";

	[SerializeField]
	private MissionDialogScriptableObject initialDialog;
	[SerializeField]
	private CameraFocusLookAt initialLookAtCamera;
	[SerializeField]
	private CameraFocusLookAt initialNotepadCamera;

	/// <summary>
	/// Set once and never cleared, so this trigger starts the greeting at most once.
	/// </summary>
	private Coroutine initialDialogCoroutine;

	protected override void OnFirstLocalPlayerEnter(PlayerCharacter playerCharacter)
	{
		base.OnFirstLocalPlayerEnter(playerCharacter);

		if (Guid.TryParse(findScientistMissionGUIDStr, out Guid missionGUID))
		{
			WorldMissionWobblyIslandFindScientists findScientistMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGUID) as WorldMissionWobblyIslandFindScientists;
			if (findScientistMission && !findScientistMission.HasLeaderInitial() && initialDialogCoroutine == null)
			{
				// Get All Local Player Controllers in range
				List<PlayerController> nearbyControllers = new List<PlayerController>();
				List<PlayerController> localControllers = UnitySingleton<GameInstance>.Instance.GetLocalPlayerControllers();
				for (int i = 0; i < localControllers.Count; i++)
				{
					PlayerController localController = localControllers[i];
					if (!localController)
						continue;

					Transform playerCharacterTransform = localController.GetPlayerTransform();
					if (!playerCharacterTransform)
						continue;

					Vector3 distanceV = playerCharacterTransform.position - transform.position;
					// Inclusive: with the default distance of 50, a player exactly 50 away is
					// included.
					if (distanceV.magnitude <= initialPlayerDistance)
					{
						nearbyControllers.Add(localControllers[i]);
					}
				}

				// We have initial dialog and are within distance
				if (nearbyControllers.Count > 0 && initialDialog)
				{
					// Marked before the dialog starts, so a later entry sees HasLeaderInitial as
					// true and does not start the greeting again.
					findScientistMission.LeaderInitial();
					initialDialogCoroutine = StartCoroutine(InitialDialogEnumerator(nearbyControllers));
				}
			}
		}
	}

	/// <summary>
	/// After the dialog, waits one more look-at duration before handing the cameras back. The
	/// hand-back happens only when initialLookAtCamera is set.
	/// </summary>
	private IEnumerator InitialDialogEnumerator(List<PlayerController> nearByControllers)
	{
		yield return initialDialog.PlayDialogLocally(nearByControllers, PlayDialogIndex);

		// When Done playing dialog
		if (initialLookAtCamera)
		{
			yield return new WaitForSeconds(initialLookAtCamera.GetDuration());

			// Player initial look back to the host player
			for (int i = 0; i < nearByControllers.Count; i++)
			{
				if (nearByControllers[i])
				{
					nearByControllers[i].SetOwnerCameraFocusPlayer();
				}
			}
		}
	}

	/// <summary>
	/// PlayDialogLocally calls this with each line's index. Index 0 starts the wave and shows the
	/// look-at shot, 2 ends the wave, 5 shows the notepad shot and 6 returns to the look-at shot;
	/// any other index does nothing.
	/// </summary>
	private IEnumerator PlayDialogIndex(int dialogIndex, List<PlayerController> localControllers)
	{
		switch (dialogIndex)
		{
			case 0:
				// Wave
				if(Guid.TryParse(leaderNPCGUIDStr, out Guid leaderGUID))
				{
					// Only the first component registered under the leader GUID is used. A missing
					// component or NPC controller skips the wave.
					GUIDComponent leaderGUIDComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(leaderGUID);
					if (leaderGUIDComponent)
					{
						PlayerNPCController leaderPlayerController = leaderGUIDComponent.GetComponent<PlayerNPCController>();
						if (leaderPlayerController)
						{
							NPCAnimation leaderAnim = new NPCAnimation();
							leaderAnim.bWave = true;
							leaderPlayerController.SetAnimation(leaderAnim, true, false);
						}
					}
				}

				if (initialLookAtCamera)
				{
					for (int j = 0; j < localControllers.Count; j++)
					{
						if (localControllers[j])
						{
							localControllers[j].SetOwnerCameraFocus(initialLookAtCamera, true);
						}
					}

					yield return new WaitForSeconds(initialLookAtCamera.GetDuration());
				}
				break;
			case 2:
				// Finish wave
				if (Guid.TryParse(leaderNPCGUIDStr, out Guid leaderGUID2))
				{
					GUIDComponent leaderGUIDComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(leaderGUID2);
					if (leaderGUIDComponent)
					{
						PlayerNPCController leaderPlayerController = leaderGUIDComponent.GetComponent<PlayerNPCController>();
						if (leaderPlayerController)
						{
							NPCAnimation leaderAnim = new NPCAnimation();
							leaderAnim.bWave = false;
							leaderPlayerController.SetAnimation(leaderAnim, false, false);
						}
					}
				}
				break;
			case 5:
				if (initialNotepadCamera)
				{
					for (int j = 0; j < localControllers.Count; j++)
					{
						if (localControllers[j])
						{
							localControllers[j].SetOwnerCameraFocus(initialNotepadCamera, true);
						}
					}

					yield return new WaitForSeconds(initialNotepadCamera.GetDuration());
				}
				break;
			case 6:
				if (initialLookAtCamera)
				{
					for (int j = 0; j < localControllers.Count; j++)
					{
						if (localControllers[j])
						{
							localControllers[j].SetOwnerCameraFocus(initialLookAtCamera, true);
						}
					}

					yield return new WaitForSeconds(initialLookAtCamera.GetDuration());
				}
				break;
		}
	}

	/// <summary>
	/// Shows initialPlayerDistance in the editor.
	/// </summary>
	private void OnDrawGizmos()
	{
		Gizmos.color = Color.white;
		Gizmos.DrawWireSphere(transform.position, initialPlayerDistance);
	}
}
