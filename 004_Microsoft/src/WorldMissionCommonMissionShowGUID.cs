/*
 * Pairs a set of MissionShowGUID components with requirements. Check reports whether all
 * requirements are met, and SetVisible pushes a result to every non-null component with this
 * object as the key. The GUID methods gather or test the components' GUIDs, skipping null arrays
 * and entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class WorldMissionCommonMissionShowGUID
{
	public MissionShowGUID[] missionShowGUIDs;
	public MissionCommonComponentRequirement[] requirements;

	public bool Check()
	{
		bool bVisible = true;

		if (requirements != null)
		{
			for (int i = 0; i < requirements.Length; i++)
			{
				// &= still calls every requirement after one has failed.
				bVisible &= requirements[i].IsRequirementsMet();
			}
		}

        return bVisible;
	}

	public void SetVisible(bool bVisible)
	{
		if (missionShowGUIDs != null)
		{
			for (int i = 0; i < missionShowGUIDs.Length; i++)
			{
				if (missionShowGUIDs[i])
				{
					missionShowGUIDs[i].SetVisible(this, bVisible);
				}
			}
		}
	}

	/// <summary>
	/// Adds into the caller's set, so GUIDs shared between components appear once.
	/// </summary>
	public void GetGuids(HashSet<Guid> outGuids)
	{
		if (missionShowGUIDs != null)
		{
			for (int i = 0; i < missionShowGUIDs.Length; i++)
			{
				if (missionShowGUIDs[i])
				{
					Guid[] guids = missionShowGUIDs[i].GetGuids();

					if (guids != null)
					{
						foreach (Guid guid in guids)
						{
							outGuids.Add(guid);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Returns true at the first GUID that is also in the given set.
	/// </summary>
	public bool ContainsGuids(HashSet<Guid> outGuids)
	{
		if (missionShowGUIDs != null)
		{
			for (int i = 0; i < missionShowGUIDs.Length; i++)
			{
				if (missionShowGUIDs[i])
				{
					Guid[] guids = missionShowGUIDs[i].GetGuids();

					if (guids != null)
					{
						foreach (Guid guid in guids)
						{
							if (outGuids.Contains(guid))
							{
								return true;
							}
						}
					}
				}
			}
		}

		return false;
	}
}
