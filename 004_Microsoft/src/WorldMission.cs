using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
[RequireComponent(typeof(GUIDComponent))]
[RequireComponent(typeof(WorldMissionRequirement))]
public abstract class WorldMission : MonoBehaviour
{
	[SerializeField] private WorldMissionCategory missionCategory;
	[SerializeField] private WorldMissionInfo missionInfo;

	private GUIDComponent guidComponent = null;
	/// <summary>
	/// Records that the lookup was done, so a missing component is cached as null rather than
	/// looked up again on every call.
	/// </summary>
	private bool tryGetGuidComponent = false;

	public delegate void OnMissionCompleted(WorldMission worldMission, bool bPreviousCompleted);
	public event OnMissionCompleted onMissionCompleted;

	public delegate void OnMissionLoaded(WorldMission worldMission, object activeSaveData);
	public event OnMissionLoaded onMissionLoaded;

	public delegate void OnMissionPlayersTodoMaskUpdated(WorldMission worldMission, int playersMissionTodoActiveMask);
	public event OnMissionPlayersTodoMaskUpdated onMissionPlayersTodoMaskUpdated;

	public delegate void OnMissionStarted(WorldMission worldMission);
	public event OnMissionStarted onMissionStarted;

	public HawkFuncBool<WorldMission> hasMetRequirementsToStart = new HawkFuncBool<WorldMission>();

	Dictionary<string, Action> devCompletes = new Dictionary<string, Action>();

	private WorldMissionRequirement missionRequirement;
	/// <summary>
	/// While this holds any live object, SaveMission does nothing; each Add needs its own Remove to
	/// lift the lock.
	/// </summary>
	private List<UnityEngine.Object> stopSavingHandles = new List<UnityEngine.Object>();
	/// <summary>
	/// Stays null until LoadMissionData finds a record for this GUID, and SaveMission returns early
	/// while it is null.
	/// </summary>
	private SaveActiveMissionData saveActiveMissionData;
	/// <summary>
	/// The pending deferred save; it is cleared when it runs or when a new stop-saving handle is
	/// added.
	/// </summary>
	private Coroutine attemptSaveCoroutine = null;

	protected virtual void Awake()
	{
		// Inactive children are included, and only mission-category icons are clamped to the
		// minimap edge, unless an icon carries WorldMissionMinimapIgnoreClamp.
		MinimapIcon[] childMinimaps = GetComponentsInChildren<MinimapIcon>(true);
		foreach (MinimapIcon loadingIcon in childMinimaps)
		{
			if (loadingIcon.GetMinimapCategory() == MinimapCategory.Mission)
			{
				WorldMissionMinimapIgnoreClamp ignoreMissionClamp;
				if (!loadingIcon.TryGetComponent(out ignoreMissionClamp))
				{
					loadingIcon.SetClampToMinimap(true);
				}
			}
		}
	}

	protected virtual void Start()
	{
	}
	protected virtual void SetupDevMenu()
	{
	}
	protected virtual void OnEnable()
	{
		SaveGameManager.onPreSave += OnPreSave;
		GameInstance.onAssignedPlayerController += OnAssignedPlayerController;
	}
	protected virtual void OnDisable()
	{
		SaveGameManager.onPreSave -= OnPreSave;
		GameInstance.onAssignedPlayerController -= OnAssignedPlayerController;
		// Incase we save while in the middle of mission enumerators which can remove certain parts of the saveData before the save happens
		SaveMission();
	}
	protected virtual void OnValidate()
	{
	}
	void OnPreSave()
	{
		SaveMission();
	}

	protected virtual void OnStartMission()
	{

	}

	protected virtual void OnMissionDataLoaded(object data)
	{
		WorldMissionSaveData missionData = GetSaveData();
		if (missionData != null)
		{
			OnPlayersMissionTodoActiveMaskChanged(missionData.playersMissionTodoActiveMask);
		}
	}

	protected virtual void OnCompleteMission(bool bPreviousCompleted)
	{
	}

	private void DisplayCompletedPrompt()
	{
		// Only local players with an unlocker are prompted.
		foreach (PlayerController playerController in UnitySingleton<GameInstance>.Instance.GetPlayerControllers())
		{
			if (playerController && playerController.IsLocal())
			{
				PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
				if (playerControllerUnlocker)
				{
					playerControllerUnlocker.PromptMissionCompleted(this);
				}
			}
		}
	}

	public void StartMissionIfNotAlready(bool bPromptPlayer = true)
	{
		WorldMissionSaveData missionData = GetSaveData();
		if (missionData != null)
		{
			if (!missionData.bMissionStarted)
			{
				bool bCanStart = false;

				if (bPromptPlayer && IsToDoSupport())
				{
					if (missionCategory != WorldMissionCategory.BigTask)
					{
						foreach (PlayerController playerController in UnitySingleton<GameInstance>.Instance.GetPlayerControllers())
						{
							if (playerController && playerController.IsLocal())
							{
								PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
								if (playerControllerUnlocker)
								{
									playerControllerUnlocker.PromptMissionStarted(this);
									bCanStart = true;
								}
							}
						}
					}
				}
				else
				{
					bCanStart = true;
				}

				if (bCanStart)
				{
					missionData.bMissionStarted = true;
					SaveMission();
				}
			}
		}
		else
		{
			// Reached whenever GetSaveData returns null.
			Debug.LogError("Can't start mission as we have no way to save it!");
		}
	}

	protected virtual void OnMissionCheck()
	{
	}

	protected virtual void OnDestroy()
	{
	}

	public void StartMission()
	{
		// Loading comes first so OnStartMission and onMissionStarted listeners see the restored
		// data.
		LoadMissionData();
		OnStartMission();
		onMissionStarted?.Invoke(this);
	}

	public void LoadMissionData()
	{
		SaveMissionData saveMissionData = SaveGameManager.Instance.GetSaveMissionData();
		if (saveMissionData != null)
		{
			// If the manager has no mission save data, the record keeps whatever value it already
			// had.
			saveActiveMissionData = saveMissionData.GetActiveMissionData(GetGuid());
		}
		if (saveActiveMissionData != null)
		{
			try
			{
				object missionData = GetSaveData();
				// An empty JSON string skips the overwrite and both load notifications;
				// FromJsonOverwrite leaves fields absent from the JSON at their current values.
				if (!string.IsNullOrEmpty(saveActiveMissionData.data) && missionData != null)
				{
					JsonUtility.FromJsonOverwrite(saveActiveMissionData.data, missionData);
					if (missionData != null)
					{
						onMissionLoaded?.Invoke(this, missionData);
						OnMissionDataLoaded(missionData);
					}
				}
			}
			catch (Exception e)
			{
				Debug.LogError(gameObject.name + " " + e.ToString());
			}
		}

		// Runs whether or not loading found data or threw.
		OnMissionCheck();
	}
	public void CompleteMission(bool bPreviousCompleted = false)
	{
		// A mission already completed returns early unless bPreviousCompleted, which replays an
		// earlier completion; the completed prompt only appears for fresh completions.
		if (IsCompleted() && !bPreviousCompleted)
		{
			return;
		}

		bool bToDoSupport = IsToDoSupport();
		if (!bPreviousCompleted && bToDoSupport)
		{
			DisplayCompletedPrompt();
		}

		if (bToDoSupport)
		{
			// If the npc misses the player talk this will still start the mission/quest even if they have already collected the item!
			StartMissionIfNotAlready(false);
		}

		onMissionCompleted?.Invoke(this, bPreviousCompleted);

		OnCompleteMission(bPreviousCompleted);
	}

	/// <summary>
	/// Exceptions from serialisation are logged. OnSaveMission and OnMissionCheck still run when
	/// the save object is null or the JSON write fails, but not when there is no record or saving
	/// is locked.
	/// </summary>
	protected void SaveMission()
	{
		if (saveActiveMissionData == null)
		{
			return;
		}

		if (!IsSavingAllowed())
		{
			return;
		}

		try
		{
			object missionData = GetSaveData();
			if (missionData != null)
			{
				saveActiveMissionData.data = JsonUtility.ToJson(missionData);
			}
		}
		catch (Exception e)
		{
			Debug.LogError(gameObject.name + " " + e.ToString());
		}

		OnSaveMission();
		OnMissionCheck();
	}
	protected virtual void OnSaveMission()
	{
	}

	protected virtual void OnPlayersMissionTodoActiveMaskChanged(int playersMissionTodoActiveMask)
	{
		MinimapIcon[] childMinimaps = GetComponentsInChildren<MinimapIcon>(true);
		foreach (MinimapIcon missionMapIcon in childMinimaps)
		{
			// The int mask is reused as a PlayerVisibility value, and it is applied to every child
			// icon, not only mission-category ones.
			missionMapIcon.SetVisibility((PlayerVisibility)playersMissionTodoActiveMask);
		}
	}

	private void OnAssignedPlayerController(PlayerController playerController)
	{
		OnMissionCheck();
	}

	public void AddStopSavingHandle(UnityEngine.Object handle)
	{
		stopSavingHandles.Add(handle);
		// Cancels a deferred save queued by an earlier release.
		if (attemptSaveCoroutine != null)
		{
			StopCoroutine(attemptSaveCoroutine);
			attemptSaveCoroutine = null;
		}
	}

	public void RemoveStopSavingHandle(UnityEngine.Object handle)
	{
		stopSavingHandles.RemoveSwapBack(handle);
		// The save is deferred; if other handles remain, IsSavingAllowed makes that save return
		// early.
		AttemptSave();
	}

	public bool IsSaveLocked()
	{
		// Unlike IsSavingAllowed, this counts destroyed handles that are still in the list, so the
		// two can disagree.
		return stopSavingHandles.Count > 0;
	}

	private void AttemptSave()
	{
		// Restarting the coroutine folds several releases within one frame into a single save.
		if (attemptSaveCoroutine != null)
		{
			StopCoroutine(attemptSaveCoroutine);
		}
		attemptSaveCoroutine = StartCoroutine(AttemptSave_Enumerator());
	}

	private System.Collections.IEnumerator AttemptSave_Enumerator()
	{
		// Waits one frame before saving.
		yield return null;
		SaveMission();
		attemptSaveCoroutine = null;
	}

#region Public functions

	public WorldMissionCategory GetMissionCategory()
	{
		return missionCategory;
	}

	public abstract WorldMissionSaveData GetSaveData();

	protected void AddDevComplete(string title, Action callback)
	{
		// Dictionary.Add throws if the title is already registered.
		devCompletes.Add(title, callback);
	}

	protected void RemoveDevComplete(string title)
	{
		devCompletes.Remove(title);
	}

	protected bool ContainsDevComplete(string title)
	{
		return devCompletes.ContainsKey(title);
	}

	public bool HasMetRequirementsToStart()
	{
		return HasMetRequirementsToStart(Guid.Empty);
	}
	/// <summary>
	/// Checks the WorldMissionRequirement component first, then every active component on this
	/// object or its children implementing IWorldMissionHasMetRequirementsToStart, stopping at the
	/// first one that fails.
	/// </summary>
	public bool HasMetRequirementsToStart(System.Guid fromGuid)
	{
		if (!missionRequirement)
		{
			missionRequirement = GetComponent<WorldMissionRequirement>();
		}
		if (!missionRequirement.HasMetRequirementsToStart(fromGuid))
		{
			return false;
		}

		// The static list is shared by all missions, so a requirement check that re-enters this
		// method would overwrite it; re-entry instead logs an error and fails.
		if (bStaticRequirementsInUse)
		{
			Debug.LogError("Something has gone wrong - trying to access StaticRequirements when it's already in use!");
			return false;
		}
		bStaticRequirementsInUse = true;
		// Needed for detecting recursion related stack overflow issues
		StaticRequirements.Clear();
		GetComponentsInChildren<IWorldMissionHasMetRequirementsToStart>(StaticRequirements);
		bool bRequirementMet = true;
		for (int i = 0; i < StaticRequirements.Count; i++)
		{
			if (!StaticRequirements[i].HasMetRequirementsToStart(this))
			{
				bRequirementMet = false;
				break;
			}
		}
		bStaticRequirementsInUse = false;
		return bRequirementMet;
	}
	// Needed for detecting recursion related stack overflow issues
	private static List<IWorldMissionHasMetRequirementsToStart> StaticRequirements = new List<IWorldMissionHasMetRequirementsToStart>();
	private static bool bStaticRequirementsInUse = false;

	public GUIDComponent GetGUIDComponent()
	{
		if (!tryGetGuidComponent)
		{
			guidComponent = GetComponent<GUIDComponent>();
			tryGetGuidComponent = true;
		}
		return guidComponent;
	}
	public System.Guid GetGuid()
	{
		return GetGUIDComponent().GetGUID();
	}
	public string GetGuidStr()
	{
		return GetGUIDComponent().GetGUIDString();
	}

	public bool IsCompleted()
	{
		// Completion is stored per GUID in WorldMissionManager, not in the save object.
		return UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(GetGuid());
	}

	public bool IsSavingAllowed()
	{
		// A destroyed handle converts to false and is dropped, so its owner's destruction no
		// longer blocks saving.
		stopSavingHandles.RemoveAll(x => !x);
		return stopSavingHandles.Count == 0;
	}

	public bool HasMissionStarted()
	{
		WorldMissionSaveData missionData = GetSaveData();
		// Missions without a save object count as already started.
		return missionData == null ? true : missionData.bMissionStarted;
	}

	public bool IsMissionTodoActive(PlayerController playerController)
	{
		if (playerController)
		{
			WorldMissionSaveData missionData = GetSaveData();
			if (missionData != null)
			{
				// Bit n is local player id n, so for id 2 the test is mask & 4. The default mask
				// int.MaxValue makes ids 0 to 30 active until cleared; a null controller gives
				// false.
				return (missionData.playersMissionTodoActiveMask & (1 << playerController.GetLocalPlayerid())) != 0;
			}
			else
			{
				Debug.LogError("Mission doesn't support the todo system");
			}
		}
		return false;
	}

	public void SetMissionTodoActive(PlayerController playerController, bool bTodoActive)
	{
		WorldMissionSaveData missionData = GetSaveData();
		if (missionData != null)
		{
			int playerid = playerController.GetLocalPlayerid();
			if (bTodoActive)
			{
				// For example, a mask of 7 with player id 1 cleared becomes 7 & ~2 = 5.
				missionData.playersMissionTodoActiveMask |= (1 << playerid);
			}
			else
			{
				missionData.playersMissionTodoActiveMask &= ~(1 << playerid);
			}
			// Listeners and icons are updated before the mask is saved.
			onMissionPlayersTodoMaskUpdated?.Invoke(this, missionData.playersMissionTodoActiveMask);
			OnPlayersMissionTodoActiveMaskChanged(missionData.playersMissionTodoActiveMask);
			SaveMission();
		}
		else
		{
			Debug.LogError("Mission doesn't support the todo system");
		}
	}

	public Dictionary<string, Action> GetDevCompletes()
	{
		return devCompletes;
	}

	public WorldMissionInfo GetWorldMissionInfo()
	{
		return missionInfo;
	}

	public virtual bool IsToDoSupport()
	{
		return GetSaveData() != null;
	}

	public virtual void GetMissionTasks(List<WorldMissionTask> outMissionTasks)
	{
	}
#endregion
}
