/*
 * Tracks which museum artifacts have been found by GUID and unlocks child collection components as
 * their artifacts come in. Found state lives in museumData, which is also the mission's save data.
 * A found change starts the mission if needed. It then runs a coroutine that plays a random found
 * dialog as a cutscene for nearby players, rechecks the collections and fires per-GUID callbacks.
 * Collections are also rechecked when mission data loads, when a local player's persistent data
 * loads and when the mission completes. The static onMuseumCompleted event is raised once every
 * collection is unlocked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using HawkNetworking;

// Keeps track of finding items from the museum artifacts
public class WorldMissionMuseum : WorldMission
{
	#region Variables

	[SerializeField]
	[Tooltip("Should this mission show in the todo tasks")]
	private bool bShowInTodo = true;

	[SerializeField]
	private MissionDialogScriptableObject[] foundDialogs;

	[SerializeField]
	private LocalizedString taskText;

	/// <summary>
	/// Returned from GetSaveData, so the found state recorded here is what the mission saves.
	/// </summary>
	private MissionMuseumData museumData = new MissionMuseumData();
	/// <summary>
	/// Filled in Awake from this object and its children; the methods that loop over it rely on
	/// Awake having run.
	/// </summary>
	private MissionMuseumCollectionData[] collectionDatas;

	/// <summary>
	/// One action per artifact GUID, created on the first add and removed when its last callback is
	/// removed.
	/// </summary>
	private Dictionary<System.Guid, HawkAction<Guid, bool, bool>> foundChangedCallback = new Dictionary<Guid, HawkAction<Guid, bool, bool>>();

	#endregion

	#region Events
	public static event Action<WorldMissionMuseum> onMuseumCompleted;
	#endregion

	#region Unity Functions

	protected override void Awake()
	{
		base.Awake();
		collectionDatas = GetComponentsInChildren<MissionMuseumCollectionData>();
	}

	protected override void SetupDevMenu()
	{
		base.SetupDevMenu();

		foreach(MissionMuseumCollectionData data in collectionDatas)
		{
			var cachedData = data;

			AddDevComplete("Unlock " + data.name, () =>
			{
				// Guards against the collection having been destroyed before the dev action runs.
				if (cachedData)
				{
					cachedData.Unlock(museumData);
					cachedData.DoUnlockCheck(false, museumData, false);
				}
			});
		}
	}

	protected override void OnStartMission()
	{
		base.OnStartMission();
	}

	void CollectionsDoUnlockCheck(bool bAlreadyCompleted)
	{
		bool bCompleted = IsCompleted();

		for (int i = 0; i < collectionDatas.Length; i++)
		{
			if (collectionDatas[i] != null)
			{
				// A false flag checks only collections that are still locked, while a true flag
				// rechecks every collection.
				if (bAlreadyCompleted || !collectionDatas[i].IsUnlocked())
				{
					collectionDatas[i].DoUnlockCheck(bCompleted, museumData, bAlreadyCompleted);
				}
			}
		}

		CheckComplete();
	}

	protected override void OnEnable()
	{
		base.OnEnable();

		// Covers controllers that were assigned before enabling as well as later ones.
		UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(OnAssignedPlayerController);
		GameInstance.onAssignedPlayerController += OnAssignedPlayerController;
	}

	protected override void OnDisable()
	{
		base.OnDisable();

		GameInstance.onAssignedPlayerController -= OnAssignedPlayerController;

		if (UnitySingleton<GameInstance>.InstanceExists)
			UnitySingleton<GameInstance>.GetRawInstance().IteratePlayerControllers(OnUnassignedPlayerController);
	}

	protected override void OnCompleteMission(bool bPreviousCompleted)
	{
		base.OnCompleteMission(bPreviousCompleted);

		CollectionsDoUnlockCheck(true);

		// CollectionsDoUnlockCheck above ends in CheckComplete, which raises this same event
		// whenever every collection is unlocked.
		if (!bPreviousCompleted)
			onMuseumCompleted?.Invoke(this);
	}

	void CheckComplete()
	{
		if (collectionDatas == null)
			return;

		foreach(MissionMuseumCollectionData data in collectionDatas)
		{
			// Any locked collection stops the check; an empty array raises the event.
			if (!data.IsUnlocked())
				return;
		}

		onMuseumCompleted?.Invoke(this);
	}

	protected override void OnMissionDataLoaded(object data)
	{
		base.OnMissionDataLoaded(data);

		CollectionsDoUnlockCheck(true);

		// Loaded data with at least one found artifact starts the mission.
		if (museumData != null && museumData.HasFoundSomething())
			StartMissionIfNotAlready(bShowInTodo);

		CheckComplete();
	}

	void OnAssignedPlayerController(PlayerController playerController)
	{
		if (playerController.IsLocal())
		{
			playerController.onPersistentDataLoaded += OnControllerLoadedData;

			// Handles a save that arrived before the subscription above, so it is not missed.
			if (playerController.HasRecievedSave())
				OnControllerLoadedData(playerController, playerController.GetPlayerPersistentData());
		}
	}

	void OnUnassignedPlayerController(PlayerController playerController)
	{
		if (playerController.IsLocal())
			playerController.onPersistentDataLoaded -= OnControllerLoadedData;
	}

	void OnControllerLoadedData(PlayerController playerController, SavePlayerPersistentData persistentData)
	{
		CollectionsDoUnlockCheck(true);
	}
	#endregion

	#region Functions
	public void AddFoundChangedCallback(System.Guid guid, Action<Guid, bool, bool> callback)
	{
		HawkAction<Guid, bool, bool> hawkAction;
		if (foundChangedCallback.TryGetValue(guid, out hawkAction))
		{
			hawkAction.AddCallback(callback);
		}
		else
		{
			hawkAction = new HawkAction<Guid, bool, bool>();
			hawkAction.AddCallback(callback);
			foundChangedCallback.Add(guid, hawkAction);
		}
	}

	public void RemoveFoundChangedCallback(System.Guid guid, Action<Guid, bool, bool> callback)
	{
		HawkAction<Guid, bool, bool> hawkAction;
		if (foundChangedCallback.TryGetValue(guid, out hawkAction))
		{
			hawkAction.RemoveCallback(callback);
			if (!hawkAction.HasCallbacks())
			{
				foundChangedCallback.Remove(guid);
			}
		}
	}

	void InvokeFoundChangedCallback(Transform target, Guid guid, bool bFound, bool bPreviouslyCompleted)
	{
		StartCoroutine(InvokeFoundChangedCallback_Enumerator(target, guid, bFound, bPreviouslyCompleted));
		// The mission starts at once, while the dialog, unlock check and callbacks follow in the
		// coroutine.
		StartMissionIfNotAlready(bShowInTodo);
	}

	IEnumerator InvokeFoundChangedCallback_Enumerator(Transform target, Guid guid, bool bFound, bool bPreviouslyCompleted)
	{
		if (target && foundDialogs != null && foundDialogs.Length > 0)
		{
			List<PlayerController> playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(target.position, 100.0f, true);

			// Walks backwards so RemoveAt does not skip entries; players already in a cutscene are
			// dropped and get no dialog.
			for (int i = playerControllers.Count - 1; i >= 0; i--)
			{
				if (!UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerControllers[i]))
					UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, playerControllers[i], false);
				else
					playerControllers.RemoveAt(i);
			}

			if (playerControllers.Count > 0)
			{
				// Integer Random.Range excludes its upper bound, so the index runs from 0 to
				// Length - 1.
				MissionDialogScriptableObject foundDialog = foundDialogs[UnityEngine.Random.Range(0, foundDialogs.Length)];

				if (foundDialog)
					yield return foundDialog.PlayDialogLocally(playerControllers);
			}

			// Stops only the cutscenes started above for the remaining players.
			for (int i = 0; i < playerControllers.Count; i++)
				UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, playerControllers[i]);
		}

		// Runs after the dialog ends, or immediately when there is no target or no dialog.
		CollectionsDoUnlockCheck(false);

		HawkAction<Guid, bool, bool> hawkAction;
		if (foundChangedCallback.TryGetValue(guid, out hawkAction))
		{
			// From SetFound this flag is always false.
			hawkAction.Invoke(guid, bFound, bPreviouslyCompleted);
		}
	}

	public override void GetMissionTasks(List<WorldMissionTask> outMissionTasks)
	{
		int numUnlocked = 0;
		int numCollections = collectionDatas.Length;

		bool bCompleted = IsCompleted();

		foreach (MissionMuseumCollectionData data in collectionDatas)
		{
			// A completed mission counts every collection. With 4 collections and 1 unlocked, the
			// task shows 1 of 4 before completion and 4 of 4 after.
			if (data.IsUnlocked() || bCompleted)
				numUnlocked++;
		}

		outMissionTasks.Add(new WorldMissionTask(taskText, false, IsCompleted(), numUnlocked, numCollections));
	}

	public bool HasCompletedAllCollections()
	{
		if (IsCompleted())
			return true;

		foreach (MissionMuseumCollectionData data in collectionDatas)
		{
			if (!data.IsUnlocked())
				return false;
		}

		return true;
	}

	public bool SetFound(Transform target, bool bFound, string guid)
	{
		if (Guid.TryParse(guid, out Guid validGuid))
		{
			// Saves only when the found state actually changed.
			if (SetFound(target, bFound, validGuid))
			{
				SaveMission();
				return true;
			}
		}

		return false;
	}

	public bool SetFound(Transform target, bool bFound, Guid guid)
	{
		// Callbacks and the mission start run only when museumData.SetFound returns true.
		if (museumData.SetFound(bFound, guid))
		{
			InvokeFoundChangedCallback(target, guid, bFound, false);
			return true;
		}

		return false;
	}

	public bool HasFound(Guid guid)
	{
		// A completed mission reports every artifact as found.
		return museumData.HasFound(guid) || IsCompleted();
	}

	public bool HasFound(string guid)
	{
		if (IsCompleted())
			return true;

		if (Guid.TryParse(guid, out Guid validGuid))
			return HasFound(validGuid);

		return false;
	}
	
	public override WorldMissionSaveData GetSaveData()
	{
		return museumData;
	}

	public bool IsCurrentlyPlayingCutscene()
	{
		if (collectionDatas != null)
		{
			foreach (MissionMuseumCollectionData collectionData in collectionDatas)
			{
				if (collectionData.IsPlayingCutscene())
					return true;
			}
		}

		return false;
	}

	public override bool IsToDoSupport()
	{
		return base.IsToDoSupport() && bShowInTodo;
	}

	public MissionMuseumCollectionData GetCollectionDataFromArtifact(Guid artifactGUID)
	{
		if (collectionDatas != null)
		{
			for (int i = 0; i < collectionDatas.Length; i++)
			{
				MissionMuseumCollectionData collectionData = collectionDatas[i];

				// Returns the first collection that holds the artifact, or null if none does.
				if(collectionData.IsArtifactInCollection(artifactGUID))
					return collectionData;
			}
		}

		return null;
	}
	#endregion
}
