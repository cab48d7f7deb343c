/*
 * Tracks one museum collection: a set of artifact GUIDs that, once all are found, unlocks a
 * completion sequence with cutscene, dialog, sound, per-player rewards and an achievement. GUID
 * strings are parsed after deserialization into requiredArtifactsGUID, which the counting, unlock
 * and lookup methods share. DoUnlockCheck is the entry point. It runs Unlock on the
 * NetworkCoroutine host rather than on this object, and keeps the handle in completeCoroutine so
 * OnDestroy can stop it and IsPlayingCutscene can report it. The counter prompt methods act only
 * for local players.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using FMODUnity;
using HawkNetworking;

public class MissionMuseumCollectionData : MonoBehaviour, ISerializationCallbackReceiver
{
	private const float Delay = 1;

	[SerializeField]
	[MuseumArtifact]
	private string[] requiredArtifacts = null;
	[SerializeField]
	private RewardData[] rewards = null;
	[SerializeField]
	[EventRef]
	private string completeSound = null;
	[SerializeField]
	private GameplayCounterPromptDisplayData counterDisplayData = null;
	[SerializeField]
	private MissionDialogScriptableObject completionDialog = null;

	/// <summary>
	/// Built by Init. Only parseable GUID strings are kept, so its count can be smaller than the
	/// requiredArtifacts.Length that GetCount returns.
	/// </summary>
	private List<Guid> requiredArtifactsGUID = null;
	private bool bUnlocked = false;
	private WorldMissionMuseum museumMission = null;
	private Coroutine completeCoroutine = null;
	private bool bUnlockRunning = false;

	void Awake()
	{
		museumMission = GetComponentInParent<WorldMissionMuseum>();

		if (museumMission == null)
		{
			Debug.LogError(typeof(WorldMissionMuseum) + " not found in parent", gameObject);
		}
	}

	public void OnBeforeSerialize()
	{
	}

	public void OnAfterDeserialize()
	{
		Init();
	}

	/// <summary>
	/// Builds the list only on the first call; later calls see it already built and do nothing.
	/// IsArtifactInCollection also calls it before searching.
	/// </summary>
	private void Init()
    {
        // Convert string guids to Guid struct
        if (requiredArtifactsGUID == null)
        {
            if (requiredArtifacts != null)
            {
                requiredArtifactsGUID = new List<Guid>(requiredArtifacts.Length);

                for (int i = 0; i < requiredArtifacts.Length; i++)
                {
                    Guid guid;
                    if (Guid.TryParse(requiredArtifacts[i], out guid))
                    {
                        requiredArtifactsGUID.Add(guid);
                    }
                }
            }
        }
    }

    void OnEnable()
	{
		if (museumMission != null)
		{
			for (int i = 0; i < requiredArtifactsGUID.Count; i++)
			{
				museumMission.AddFoundChangedCallback(requiredArtifactsGUID[i], OnFoundChanged);
            }
        }
	}

	void OnDisable()
	{
    }

	private void OnDestroy()
	{
		if (completeCoroutine != null && NetworkCoroutine.InstanceExists)
		{
			// The coroutine runs on the NetworkCoroutine host, so destroying this object does not
			// end it. It is stopped here when the host still exists.
			NetworkCoroutine.GetRawInstance().StopCoroutine(completeCoroutine);
			completeCoroutine = null;
		}
    }

    private void OnFoundChanged(Guid guid, bool bFound, bool bPreviouslyCompleted)
	{
	}

	public void DoUnlockCheck(bool bIsMissionComplete, MissionMuseumData museumData, bool bAlreadyUnlocked)
	{
		// A sequence already running blocks new checks.
		if (completeCoroutine != null)
		{
			return;
		}

		// Found if not completed, otherwise this may have been unlocked prior
		if (!bIsMissionComplete && (!bAlreadyUnlocked || !bUnlocked))
		{
			if (museumData != null)
			{
				for (int i = 0; i < requiredArtifactsGUID.Count; i++)
				{
					if (!museumData.HasFound(requiredArtifactsGUID[i]))
					{
						return;
					}
				}
			}
		}

		// Reached when the mission is complete, when both unlocked flags are already set, when
		// museumData is null, or when every required artifact is found.
		bUnlockRunning = true;
		// Unlock can finish inside StartCoroutine when it never yields, as when the flags skip the
		// cutscene part. It then clears bUnlockRunning, so the finished handle is not stored.
		// bUseDelay is the inverse of bAlreadyUnlocked.
		Coroutine unlockCoroutine = NetworkCoroutine.Instance.StartCoroutine(Unlock(!bAlreadyUnlocked, bAlreadyUnlocked));
		if (bUnlockRunning)
		{
			completeCoroutine = unlockCoroutine;
		}
		// Set after starting the coroutine, so Unlock's own !bUnlocked test, which runs
		// synchronously up to its first yield, sees the value from before this call.
		bUnlocked = true;
	}

	private IEnumerator Unlock(bool bUseDelay, bool bAlreadyUnlocked)
	{
		// Only play comepltion feedback once - Also only local players should trigger the completion sequence
		if (!bAlreadyUnlocked && !bUnlocked)
		{
			if (bUseDelay)
			{
				yield return new WaitForSeconds(Delay);
			}

			// Without a ServerMuseumArtifactDeposit in the scene, the cutscene and dialog are
			// skipped but the sound still plays.
			ServerMuseumArtifactDeposit museumArtifactDeposit = FindObjectOfType<ServerMuseumArtifactDeposit>();

			if (museumArtifactDeposit)
			{
				// - Sequence
				// - Start cutscene if need to
				List<PlayerController> controllersInRange = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(museumArtifactDeposit.transform.position, 100, true);
				{
					for (int i = 0; i < controllersInRange.Count; i++)
					{
						// Waits frame by frame until each nearby player's current cutscene ends,
						// then starts this one. A player destroyed while waiting is skipped.
						while (controllersInRange[i] && UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(controllersInRange[i]))
						{
							yield return null;
						}

						if (controllersInRange[i])
						{
							UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllersInRange[i], false);
						}
					}

					if (completionDialog != null)
					{
						yield return completionDialog.PlayDialogLocally(controllersInRange);
					}

					// Ends the cutscene for every player still alive after the dialog finishes.
					for (int i = 0; i < controllersInRange.Count; i++)
					{
						if (controllersInRange[i])
						{
							UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, controllersInRange[i]);
						}
					}
				}
			}

			// - Reward sound at the gate
			if (!string.IsNullOrEmpty(completeSound))
			{
				FMODUnity.RuntimeManager.PlayOneShot(completeSound);
			}
		}

		// - Rewards per person
		List<PlayerController> localPlayerControllers = UnitySingleton<GameInstance>.Instance.GetLocalPlayerControllers();

		if (rewards != null)
		{
			for (int i = 0; i < rewards.Length; i++)
			{
				// Only rewards implementing IRewardLocal give anything, once per local player.
				if (rewards[i])
				{
					IRewardLocal iRewardLocal = rewards[i] as IRewardLocal;

					if (iRewardLocal != null)
					{
						for (int j = 0; j < localPlayerControllers.Count; j++)
						{
							iRewardLocal.RewardLocal(localPlayerControllers[j]);
						}
					}
				}
			}
		}
		
		for (int i = 0; i < localPlayerControllers.Count; i++)
		{
			if (localPlayerControllers[i])
			{
				AchievementManager.Instance.UnlockAchievement(WobblyAchievement.COMPLETE_FIRST_MUSEUM_COLLECTION, localPlayerControllers[i]);
			}
		}

		// Clearing both marks the sequence as done for DoUnlockCheck and IsPlayingCutscene.
		bUnlockRunning = false;
		completeCoroutine = null;
	}

	public void PromptCounter(PlayerController playerController)
	{
		if (!playerController || !playerController.IsLocal())
		{
			return;
		}

		PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
		if (playerControllerUnlocker)
		{
			// Shows found artifacts against the raw required count, for example 3 of 5.
			int count = GetCollectedCount();
            playerControllerUnlocker.PromptCounter(counterDisplayData, count, GetCount());
        }
	}

	public void LockCounter(object handle, PlayerController playerController)
	{
		if (!playerController || !playerController.IsLocal())
		{
			return;
		}

        PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
        if (playerControllerUnlocker)
        {
            playerControllerUnlocker.LockPromptCounter(handle);
        }
    }

    public void UnlockCounter(object handle, PlayerController playerController)
    {
        if (!playerController || !playerController.IsLocal())
        {
            return;
        }

        PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
        if (playerControllerUnlocker)
        {
            playerControllerUnlocker.UnlockPromptCounter(handle);
        }
    }

    /// <summary>
    /// Marks every required artifact not yet found in museumData as found through the museum
    /// mission, passing this transform.
    /// </summary>
    public void Unlock(MissionMuseumData museumData)
	{
		for (int i = 0; i < requiredArtifactsGUID.Count; i++)
		{
			if (!museumData.HasFound(requiredArtifactsGUID[i]))
			{
				museumMission.SetFound(transform, true, requiredArtifactsGUID[i]);
			}
		}
	}

	public bool IsUnlocked()
	{
		return bUnlocked;
	}

	/// <summary>
	/// Counts found artifacts by asking the museum mission rather than a MissionMuseumData.
	/// </summary>
	public int GetCollectedCount()
	{
		int count = 0;

		for (int i = 0; i < requiredArtifactsGUID.Count; i++)
		{
			if (museumMission.HasFound(requiredArtifactsGUID[i]))
			{
				count += 1;
			}
		}

		return count;
	}

	public bool IsPlayingCutscene()
	{
		return completeCoroutine != null;
	}

	public int GetCount()
	{
		// Counts the raw strings, including any that failed to parse.
		return requiredArtifacts.Length;
	}

	public bool IsArtifactInCollection(Guid artifactGUID)
	{
		Init();
		return requiredArtifactsGUID.Contains(artifactGUID);
	}
}
