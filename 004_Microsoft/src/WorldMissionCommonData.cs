/*
 * Stores mission variables as integers keyed by GUID string. At runtime they live in a dictionary,
 * mirrored into a serializable list. OnBeforeSerialize copies the dictionary into the list, and
 * OnAfterDeserialize rebuilds the dictionary, keeping the first entry for a duplicated GUID.
 * Variables never set read as 0.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class MissionCommonSaveValue
{
	public string guid;
	public int value;

    public MissionCommonSaveValue(string guid, int value)
    {
        this.guid = guid;
        this.value = value;
    }
}

[Serializable]
public class WorldMissionCommonData : WorldMissionSaveData
{
	[SerializeField]
	private List<MissionCommonSaveValue> commonValues = new List<MissionCommonSaveValue>();

	/// <summary>
	/// Not serialized itself. It is the working copy, and commonValues is only refreshed from it
	/// just before serialization.
	/// </summary>
	private Dictionary<string, int> commonValuesDic = new Dictionary<string, int>();

	/// <summary>
	/// Increments the variable, creating it at 1 when absent.
	/// </summary>
	public void Add(string guid)
	{
		if (commonValuesDic.ContainsKey(guid))
		{
			commonValuesDic[guid] += 1;
		}
		else
		{
			commonValuesDic.Add(guid, 1);
        }
	}

	/// <summary>
	/// Adds valueToAdd, which may be negative, treating an absent variable as 0.
	/// </summary>
	public void AddVariable(string guid, int valueToAdd)
	{
        if (commonValuesDic.ContainsKey(guid))
        {
            commonValuesDic[guid] += valueToAdd;
        }
        else
        {
            commonValuesDic.Add(guid, valueToAdd);
        }
    }

	/// <summary>
	/// Returns false only when an existing value equals the new one. A new key returns true even
	/// when the value is 0.
	/// </summary>
	public bool SetVariable(string guid, int value)
	{
		// Let caller know if it is changed
		if (commonValuesDic.ContainsKey(guid))
		{
			if (commonValuesDic[guid] == value)
			{
				return false;
			}

			commonValuesDic[guid] = value;
		}
		else
		{
			commonValuesDic.Add(guid, value);
		}

		return true;
	}

	public int GetVariable(string guid)
	{
		if (commonValuesDic.ContainsKey(guid))
		{
			return commonValuesDic[guid];
		}

		return 0;
	}

	/// <summary>
	/// Tells a variable explicitly set to 0 apart from one never set, which GetVariable cannot.
	/// </summary>
	public bool HasVariableBeenSet(string guid)
	{
		return commonValuesDic.ContainsKey(guid);
	}

	public override void OnAfterDeserialize()
	{
		base.OnAfterDeserialize();

		commonValuesDic.Clear();

		foreach (MissionCommonSaveValue missionCommonSaveValue in commonValues)
		{
			if (!commonValuesDic.ContainsKey(missionCommonSaveValue.guid))
			{
				commonValuesDic.Add(missionCommonSaveValue.guid, missionCommonSaveValue.value);
			}
		}
	}

	public override void OnBeforeSerialize()
	{
		base.OnBeforeSerialize();

		commonValues.Clear();

		foreach (var keyValue in commonValuesDic)
		{
			commonValues.Add(new MissionCommonSaveValue(keyValue.Key, keyValue.Value));
		}
	}

	/// <summary>
	/// Enumerates KeyValuePair&lt;string, int&gt; items from the dictionary, not from the saved
	/// list.
	/// </summary>
	public System.Collections.IEnumerator GetVariablesEnumerator()
	{
		return commonValuesDic.GetEnumerator();
    }
}
