/*
 * Tracks found artifacts as a runtime list of Guids, which Unity doesn't serialize, and mirrors
 * that list into strings around serialization. OnBeforeSerialize rewrites the strings from the
 * Guids, and OnAfterDeserialize parses them back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class MissionMuseumData : WorldMissionSaveData
{
	[SerializeField]
	List<string> foundArtifacts = new List<string>();
	[NonSerialized]
	List<Guid> nonSerialized_foundArtifacts_GUIDs = new List<Guid>();

	/// <summary>
	/// Returns true only when membership actually changed: adding a Guid that is already present,
	/// or removing one that is absent, returns false.
	/// </summary>
	public bool SetFound(bool bFound, Guid guid)
	{
		int index = nonSerialized_foundArtifacts_GUIDs.IndexOf(guid);

		//Add if not found
		if(bFound)
		{
			if(index == -1)
			{
				nonSerialized_foundArtifacts_GUIDs.Add(guid);
				return true;
			}
		}
		//Remove if found
		else
		{
			if(index != -1)
			{
				nonSerialized_foundArtifacts_GUIDs.RemoveAt(index);
				return true;
			}
		}

		return false;
	}
	public bool HasFound(Guid guid)
	{
		return nonSerialized_foundArtifacts_GUIDs.IndexOf(guid) != -1;
	}
	public bool HasFoundSomething()
	{
		return nonSerialized_foundArtifacts_GUIDs.Count > 0;
	}

	public override void OnBeforeSerialize()
	{
		base.OnBeforeSerialize();

		foundArtifacts.Clear();
		for(int i = 0; i < nonSerialized_foundArtifacts_GUIDs.Count; i++)
		{
			foundArtifacts.Add(nonSerialized_foundArtifacts_GUIDs[i].ToString());
		}
	}
	public override void OnAfterDeserialize()
	{
		base.OnAfterDeserialize();

		nonSerialized_foundArtifacts_GUIDs.Clear();
		for(int i = 0; i < foundArtifacts.Count; i++)
		{
			// Strings that don't parse as a Guid are dropped without notice.
			if(Guid.TryParse(foundArtifacts[i], out var guid))
			{
				nonSerialized_foundArtifacts_GUIDs.Add(guid);
			}
		}
	}
}
