using System;
using UnityEngine;

[Serializable]
public class WorldMissionCommonRequirements
{
    public string notes;
    public WorldMissionCommonRequirementData[] subRequirements; // Implicit AND for every item

	/// <summary>
	/// subRequirements must not be null. An empty array counts as complete.
	/// </summary>
	public bool IsComplete(WorldMissionCommonData data)
	{
		for (int i = 0; i < subRequirements.Length; i++)
		{
			if (!subRequirements[i].IsComplete(data))
			{
				return false;
			}
		}

		// If they are all true return true
		return true;
	}
}
