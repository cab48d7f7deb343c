/*
 * A serializable localized title and description for a mission; each getter returns "Not Set" when
 * its string has no entry assigned, and otherwise returns the localized text.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;

[System.Serializable]
public class WorldMissionInfo
{
	[SerializeField] LocalizedString missionTitle = null;
	[SerializeField] LocalizedString missionDescription = null;

	public string GetMissionTitle()
	{
		if (missionTitle.IsEmpty)
		{
			return "Not Set";
		}
		return missionTitle.GetLocalizedString();
	}

	public string GetMissionDescription()
	{
		if (missionDescription.IsEmpty)
		{
			return "Not Set";
		}
		return missionDescription.GetLocalizedString();
	}
}
