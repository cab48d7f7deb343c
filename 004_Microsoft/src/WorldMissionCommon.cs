/*
 * A configurable mission driven by integer variables stored in WorldMissionCommonData and
 * addressed by GUID strings. Each change made through SetVariable, IncrementValue or
 * DecrementValue runs InvokeVariableChangedCallback. That call may flag the mission to start and
 * notifies per-variable subscribers and onVariableUpdated; the caller then either saves or runs
 * OnMissionCheck directly. OnMissionCheck refreshes the GUID visibility groups and minimap icons,
 * and completes the mission once every requirement reports complete against the data. The start
 * flag is acted on in OnSaveMission.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UMod;
using UnityEngine;

public class WorldMissionCommon : WorldMission
{
	public delegate void OnMissionCommonVariableChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue);
	public event Action<WorldMissionCommon> onVariableUpdated;

	[SerializeField]
	private WorldMissionCommonVariable[] variables;

	[Tooltip("Variables which won't trigger starting the mission")]
	[SerializeField]
	private WorldMissionCommonReadVariable[] ignoreTodoListVariables;
	[Tooltip("Requirements for completing the mission")]
	[SerializeField]
	private WorldMissionCommonRequirements[] missionRequirements;
	[SerializeField]
	private WorldMissionCommonMissionShowGUID[] showMissionGUIDs;
	[SerializeField]
	private WorldMissionCommonTask[] missionTasks;
	[SerializeField]
	private WorldMissionCommonMissionMinimapIcon[] missionMinimapIcons;

	[SerializeField]
	private bool bShowOnToDo = true;

	private WorldMissionCommonData data = new WorldMissionCommonData();

	/// <summary>
	/// Subscriber lists for each variable, keyed by GUID string. A key is removed once its list
	/// empties, and the same callback can appear twice in a list.
	/// </summary>
	Dictionary<string, List<OnMissionCommonVariableChanged>> variableChangeCallbacks = new Dictionary<string, List<OnMissionCommonVariableChanged>>();
	/// <summary>
	/// Set by CheckWhetherToStartMission; OnSaveMission starts the mission while it is true.
	/// </summary>
	bool bShouldStartMission;

	protected override void OnValidate()
	{
		base.OnValidate();

		if(variables != null)
		{
			Dictionary<Guid, WorldMissionCommonVariable> foundGuids = new Dictionary<Guid, WorldMissionCommonVariable>();
			foreach(WorldMissionCommonVariable variable in variables)
			{
				variable.OnValidate();

				// A variable that repeats an earlier GUID gets a fresh id, so the Add below never
				// sees a duplicate key; the first holder keeps the original id.
				if(foundGuids.ContainsKey(variable.GetGuid()))
				{
					variable.GenerateNewId();
				}

				foundGuids.Add(variable.GetGuid(), variable);
			}
		}
	}
	protected override void Awake()
	{
		base.Awake();

		//Check icons
		if(missionMinimapIcons != null)
		{
			// Icons are checked with true once in Awake and with false on each mission check.
			for(int i = 0; i < missionMinimapIcons.Length; i++)
				missionMinimapIcons[i].Check(true);
		}
	}
	protected override void SetupDevMenu()
	{
		base.SetupDevMenu();

		MissionCommonComponentDevMenu devMenu = GetComponentInChildren<MissionCommonComponentDevMenu>();
		if(devMenu)
		{
			devMenu.SetupDevMenu(AddDevComplete, RemoveDevComplete);
		}
	}
	protected override void OnMissionCheck()
	{
		base.OnMissionCheck();

		//Show GUIDs
		UpdateShowMissionGUIDs();

		//Icons
		UpdateMinimapIcons();

		//Check completed
		CheckMissionComplete();
	}

	void UpdateMinimapIcons()
	{
		if(missionMinimapIcons != null)
		{
			for(int i = 0; i < missionMinimapIcons.Length; i++)
				missionMinimapIcons[i].Check(false);
		}
	}
	/// <summary>
	/// Static, so every instance shares it. It is cleared at the start of each update and holds
	/// meaningful data only during that update.
	/// </summary>
	static HashSet<Guid> ShowingGUIDCache = new HashSet<Guid>();
	void UpdateShowMissionGUIDs()
	{
		ShowingGUIDCache.Clear();

		if(showMissionGUIDs != null)
		{
			for(int i = 0; i < showMissionGUIDs.Length; i++)
			{
				if(showMissionGUIDs[i].Check())
				{
					showMissionGUIDs[i].SetVisible(true);
					showMissionGUIDs[i].GetGuids(ShowingGUIDCache);
				}
				else
				{
					// Array order matters here. Suppose entries A and B share a GUID, A passes its
					// check and B fails. If A comes first, B stays visible because its GUID was
					// already gathered. If B comes first, the cache is still empty, so B is hidden
					// before A is seen.
					if(!showMissionGUIDs[i].ContainsGuids(ShowingGUIDCache))
						showMissionGUIDs[i].SetVisible(false);
				}
			}
		}
	}

	void CheckMissionComplete()
	{
		// The mission completes only when every requirement passes; with an empty array, each
		// check reaches CompleteMission.
		for(int i = 0; i < missionRequirements.Length; i++)
		{
			if(!missionRequirements[i].IsComplete(data))
			{
				return;
			}
		}

		CompleteMission(false);
	}

	public void SetVariable(string variableGUID, int value, bool bSave = true)
	{
		// Callbacks and the save or check run only when data.SetVariable returns true; otherwise
		// the call has no further effect.
		if(data.SetVariable(variableGUID, value))
		{
			InvokeVariableChangedCallback(variableGUID);

			if(bSave)
				SaveMission();
			else
				OnMissionCheck();
		}
	}

	public int GetVariable(string variableGUIDStr)
	{
		return data.GetVariable(variableGUIDStr);
	}
	public bool HasVariableBeenSet(string variableGUIDStr)
	{
		return data.HasVariableBeenSet(variableGUIDStr);
	}

	public void IncrementValue(string variableGUID, bool bSave = true)
	{
		// There is no return check here, so callbacks and the save or check run on every call.
		data.AddVariable(variableGUID, 1);

		InvokeVariableChangedCallback(variableGUID);

		if(bSave)
			SaveMission();
		else
			OnMissionCheck();
	}
	public void DecrementValue(string variableGUID, bool bSave = true)
	{
		data.AddVariable(variableGUID, -1);

		InvokeVariableChangedCallback(variableGUID);

		if(bSave)
			SaveMission();
		else
			OnMissionCheck();
	}

	protected override void OnSaveMission()
	{
		base.OnSaveMission();

		if(bShouldStartMission)
		{
			StartMissionIfNotAlready(true);
		}
	}

	protected override void OnCompleteMission(bool bPreviousCompleted)
	{
		base.OnCompleteMission(bPreviousCompleted);

		// Only on the first completion: every variable with subscribers has its callbacks replayed
		// with its current value, and then the mission is rechecked.
		if(!bPreviousCompleted)
		{
			//Invoke variable callbacks
			InvokeAllVariableChangedCallback();

			//OnMissionCheck
			OnMissionCheck();
		}
	}

	void InvokeVariableChangedCallback(string variableGUID)
	{
		// Runs before the subscribers, so the start flag is already set when they and
		// onVariableUpdated see the change.
		CheckWhetherToStartMission(variableGUID);

		//Normal callbacks
		if(variableChangeCallbacks.TryGetValue(variableGUID, out var callbacks))
		{
			int value = GetVariable(variableGUID);

			for(int i = 0; i < callbacks.Count; i++)
			{
				callbacks[i].Invoke(this, variableGUID, value);
			}
		}

		onVariableUpdated?.Invoke(this);
	}
	void CheckWhetherToStartMission(string variableGUID)
	{
		// The flag is raised only when the save data shows the mission hasn't started and the
		// variable isn't in ignoreTodoListVariables. With a null ignore list it is never raised.
		if(!bShouldStartMission && ignoreTodoListVariables != null)
		{
			bool bCanStart = true;
			WorldMissionSaveData saveData = GetSaveData();
			if(saveData != null && saveData.bMissionStarted)
			{
				bCanStart = false;
			}

			if(bCanStart)
			{
				for(int i = 0; i < ignoreTodoListVariables.Length; i++)
				{
					if(ignoreTodoListVariables[i].GetVariableGuidStr() == variableGUID)
					{
						bCanStart = false;
						break;
					}
				}
			}

			if(bCanStart)
			{
				bShouldStartMission = true;
			}
		}
	}

	void InvokeAllVariableChangedCallback()
	{
		foreach(var c in variableChangeCallbacks)
		{
			InvokeVariableChangedCallback(c.Key);
		}
	}
	public void AddVariableChangedCallback(string variableGUID, OnMissionCommonVariableChanged callback, bool bInvokeCurrentValueCallback = false)
	{
		if(variableChangeCallbacks.TryGetValue(variableGUID, out var callbacks))
		{
			callbacks.Add(callback);
		}
		else
		{
			variableChangeCallbacks.Add(variableGUID, new List<OnMissionCommonVariableChanged> { callback });
		}

		// Optionally calls just this new callback right away with the current value, so a
		// subscriber can sync without waiting for a change.
		if(bInvokeCurrentValueCallback)
		{
			int value = GetVariable(variableGUID);
			callback?.Invoke(this, variableGUID, value);
		}
	}
	public void RemoveVariableChangedCallback(string variableGUID, OnMissionCommonVariableChanged callback)
	{
		if(variableChangeCallbacks.TryGetValue(variableGUID, out var callbacks))
		{
			if(callbacks.Remove(callback))
			{
				//Remove if no callbacks
				if(callbacks.Count == 0)
					variableChangeCallbacks.Remove(variableGUID);
			}
		}
	}

	public override WorldMissionSaveData GetSaveData()
	{
		return data;	
	}

	public WorldMissionCommonData GetCommonData() { return data; }

	public IEnumerator GetVariablesEnumerator()
	{
		return data.GetVariablesEnumerator();
	}

	public override bool IsToDoSupport()
	{
		return base.IsToDoSupport() && bShowOnToDo;
	}
	public override void GetMissionTasks(List<WorldMissionTask> outMissionTasks)
	{
		if(missionTasks != null)
		{
			for(int i = 0; i < missionTasks.Length; i++)
			{
				WorldMissionTask task = missionTasks[i].GetMissionTask();
				if(task != null)
					outMissionTasks.Add(task);
			}
		}
	}


	internal WorldMissionCommonVariable[] GetVariables()
	{
		return variables;
	}
}
