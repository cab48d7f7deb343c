using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// Per save slot record of whether the collect-all-presents cutscene has played, kept in a fixed
/// array of at least five entries.
/// </summary>
[System.Serializable]
class WorldMissionWobblyIslandWizardCollectAllPresentsData : WorldMissionSaveData
{
	[SerializeField] bool[] bCompletedCollectAllCutscene_PlayerData = null;
	public bool HasCompletedCollectedAllPresentsCutscene(int playerSaveSelectedSlot)
	{
		// Grows the array first so old saves with a shorter or missing array still read; a slot
		// past the end reads as not completed.
		CheckSize();
		return bCompletedCollectAllCutscene_PlayerData.Length > playerSaveSelectedSlot ? bCompletedCollectAllCutscene_PlayerData[playerSaveSelectedSlot] : false;
	}
	public void SetCompletedCollectedAllPresentsCutscene(int playerSaveSelectedSlot, bool bComplete)
	{
		// Resizing keeps existing entries, so older saves keep their flags; out-of-range slots are
		// logged and ignored rather than growing the array.
		CheckSize();
		if (playerSaveSelectedSlot < bCompletedCollectAllCutscene_PlayerData.Length)
		{
			bCompletedCollectAllCutscene_PlayerData[playerSaveSelectedSlot] = bComplete;
		}
		else
		{
			Debug.LogError("Something went wrong trying to set SetCompletedCollectedAllPresentsCutscene(" + playerSaveSelectedSlot + "," + bComplete + ") Array length " + bCompletedCollectAllCutscene_PlayerData.Length);
		}
	}
	private void CheckSize()
	{
		// A save without this field deserializes to null, so it is created here before any access.
		if (bCompletedCollectAllCutscene_PlayerData == null) bCompletedCollectAllCutscene_PlayerData = new bool[5];
		if (5 > bCompletedCollectAllCutscene_PlayerData.Length) System.Array.Resize(ref bCompletedCollectAllCutscene_PlayerData, 5);
	}
}

/// <summary>
/// Plays a cutscene and spawns a world prefab once a local player has every present in the scene,
/// then grants local rewards.
/// </summary>
public class WorldMissionWobblyIslandWizardCollectAllPresents : WorldMission
{
	WorldMissionWobblyIslandWizardCollectAllPresentsData missionData = new WorldMissionWobblyIslandWizardCollectAllPresentsData();
	/// <summary>
	/// One running cutscene per player; the entry blocks a second start while the first coroutine
	/// runs.
	/// </summary>
	Dictionary<PlayerController, Coroutine> cutscenes = new Dictionary<PlayerController, Coroutine>();

	[SerializeField] UnityEngine.AddressableAssets.AssetReference comicCutscenePrefab = null;
	[SerializeField] UnityEngine.AddressableAssets.AssetReference worldPrefab = null;
	[SerializeField] Transform worldSpawnTransform = null;
	[SerializeField] RewardData[] rewards = null;
	GameObject worldInstance = null;

	bool bMissionDataLoaded = false;
	protected override void OnEnable()
	{
		base.OnEnable();
		// Players assigned before this component was enabled would otherwise never be hooked up.
		UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(OnAssignedPlayerController);
		GameInstance.onAssignedPlayerController += OnAssignedPlayerController;
		GameInstance.onUnassignedPlayerController += OnUnassignedPlayerController;
	}
	protected override void OnDisable()
	{
		base.OnDisable();
		if (UnitySingleton<GameInstance>.InstanceExists)
		{
			UnitySingleton<GameInstance>.GetRawInstance().IteratePlayerControllers(OnUnassignedPlayerController);
		}
		GameInstance.onAssignedPlayerController -= OnAssignedPlayerController;
		GameInstance.onUnassignedPlayerController -= OnUnassignedPlayerController;
	}
	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (worldInstance)
		{
			AddressablesHelper.DestroyRelease(worldInstance);
		}
	}
	protected override void OnMissionCheck()
	{
		base.OnMissionCheck();
		// Cutscene and reward checks wait for this, so nothing is decided from default data before
		// the saved data is read.
		bMissionDataLoaded = true;
		UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(CheckPresentCutscene);
		CheckRewards();
	}

	private void OnAssignedPlayerController(PlayerController playerController)
	{
		if (playerController.IsLocal())
		{
			SavePlayerPersistentData playerData = playerController.GetPlayerPersistentData();
			if (playerData != null)
			{
				OnPersistentDataLoaded(playerController, playerData);
			}
			else
			{
				// Data not ready yet; the handler unsubscribes itself once it fires, so it runs
				// only once per player.
				playerController.onPersistentDataLoaded += OnPersistentDataLoaded;
			}
		}
	}
	private void OnUnassignedPlayerController(PlayerController playerController)
	{
		if (playerController.IsLocal())
		{
			playerController.onPersistentDataLoaded -= OnPersistentDataLoaded;
			PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
			if (playerControllerUnlocker)
			{
				playerControllerUnlocker.onPresentCollected -= OnPresentCollected;
			}
		}
	}

	private void OnPersistentDataLoaded(PlayerController playerController, SavePlayerPersistentData persistentData)
	{
		// Unsubscribe first so a direct call and a later event cannot both add the present
		// handler.
		playerController.onPersistentDataLoaded -= OnPersistentDataLoaded;
		PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
		if (playerControllerUnlocker)
		{
			playerControllerUnlocker.onPresentCollected += OnPresentCollected;
			CheckPresentCutscene(playerController);
		}
		CheckRewards();
	}
	private void OnPresentCollected(PlayerController controller, System.Guid presentGuid)
	{
		CheckPresentCutscene(controller);
	}

	private void CheckPresentCutscene(PlayerController controller)
	{
		if (!controller || !controller.IsLocal())
		{
			return;
		}
		// Without loaded data every slot would read as not completed and the cutscene would
		// replay.
		if (!bMissionDataLoaded)
		{
			return;
		}
		int playerSaveSelectedSlot = LocalPlayerManager.GetPlayerSelectedSlot(controller.GetLocalPlayerid());
		if (missionData.HasCompletedCollectedAllPresentsCutscene(playerSaveSelectedSlot))
		{
			return;
		}
		if (!cutscenes.ContainsKey(controller))
		{
			int numUnlocked;
			int totalCount;
			PlayerControllerUnlocker playerControllerUnlocker = controller.GetPlayerControllerUnlocker();
			if (playerControllerUnlocker && playerControllerUnlocker.HasUnlockedAllPresentsInActiveScene(out numUnlocked, out totalCount))
			{
				cutscenes[controller] = StartCoroutine(Cutscene(controller));
			}
		}
	}
	IEnumerator Cutscene(PlayerController playerController)
	{
		// Waits until the manager lets this cutscene begin before anything is shown.
		yield return UnitySingleton<WorldMissionManager>.Instance.StartCutsceneCheck(this, playerController, false, false);

		if (playerController)
		{
			playerController.GetPlayerBasedUI();
		}

		if (comicCutscenePrefab != null && comicCutscenePrefab.RuntimeKeyIsValid())
		{
			yield return UnitySingleton<UIMissionCanvas>.Instance.PlayCutscene(comicCutscenePrefab);
		}

		GameObject spawnedWorld = null;
		if (worldPrefab != null && worldPrefab.RuntimeKeyIsValid())
		{
			if (!worldSpawnTransform)
			{
				// Falls back to this object so the prefab always has a parent to spawn under.
				worldSpawnTransform = transform;
			}
			var worldHandle = UnityEngine.AddressableAssets.Addressables.InstantiateAsync(
				worldPrefab,
				worldSpawnTransform,
				true);

			yield return worldHandle;
			spawnedWorld = worldHandle.Result;
			worldInstance = spawnedWorld;
			if (worldInstance)
			{
				worldInstance.transform.localPosition = Vector3.zero;
				worldInstance.transform.localRotation = Quaternion.identity;
			}
		}

		// The manager's cutscene is stopped before the spawned sequence runs, so that sequence
		// drives its own cutscene.
		UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, playerController);

		if (spawnedWorld)
		{
			MissionCommonComponentCutsceneSequence mission = spawnedWorld.GetComponentInChildren<MissionCommonComponentCutsceneSequence>();
			if (mission)
			{
				yield return mission.CutsceneManual(new List<PlayerController>() { playerController });
			}
		}

		if (spawnedWorld)
		{
			AddressablesHelper.DestroyRelease(spawnedWorld);
		}

		if (playerController)
		{
			int playerSaveSelectedSlot = LocalPlayerManager.GetPlayerSelectedSlot(playerController.GetLocalPlayerid());
			// The flag is set only after the spawned world is released, so an interrupted cutscene
			// plays again next time.
			missionData.SetCompletedCollectedAllPresentsCutscene(playerSaveSelectedSlot, true);
			SaveMission();
		}

		// Removed after saving so a present event during the coroutine cannot start a second
		// cutscene.
		cutscenes.Remove(playerController);

		CheckRewards();
	}

	private void CheckRewards()
	{
		if (!bMissionDataLoaded)
		{
			return;
		}
		foreach (PlayerController playerController in UnitySingleton<GameInstance>.Instance.GetPlayerControllers())
		{
			if (playerController.IsLocal() && playerController.GetPlayerPersistentData() != null)
			{
				int playerSaveSelectedSlot = LocalPlayerManager.GetPlayerSelectedSlot(playerController.GetLocalPlayerid());
				// Rewards are granted on every check; a player qualifies by having seen the
				// cutscene or by the mission being completed.
				if (missionData.HasCompletedCollectedAllPresentsCutscene(playerSaveSelectedSlot) || IsCompleted())
				{
					foreach (RewardData reward in rewards)
					{
						IRewardLocal rewardLocal = reward as IRewardLocal;
						if (rewardLocal != null)
						{
							rewardLocal.RewardLocal(playerController);
						}
					}
				}
			}
		}
	}

	public override WorldMissionSaveData GetSaveData()
	{
		return missionData;
	}
	/// <summary>
	/// Returning false skips the start and complete prompts even though save data exists.
	/// </summary>
	public override bool IsToDoSupport()
	{
		return false;
	}
}
