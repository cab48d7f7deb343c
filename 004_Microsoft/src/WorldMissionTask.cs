/*
 * One entry in a mission's task list: either localized text with format arguments, optionally
 * marked as a heading, or an addressable prefab. Each constructor leaves the other kind's fields
 * null or false, so a prefab task reports its text as "Not Set" and is never a heading.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.AddressableAssets;

public class WorldMissionTask
{
	LocalizedString taskText;
	object[] arguments;
	bool bTaskHeading;
	bool bTaskComplete;
	AssetReference prefab;

	public WorldMissionTask(LocalizedString taskText, bool bTaskHeading, bool bTaskComplete = false, params object[] arguments)
	{
		this.taskText = taskText;
		this.arguments = arguments;
		this.bTaskComplete = bTaskComplete;
		this.bTaskHeading = bTaskHeading;
	}

	public WorldMissionTask(AssetReference prefab, bool bTaskComplete = false)
	{
		this.prefab = prefab;
		this.bTaskComplete = bTaskComplete;
	}

	public AssetReference GetPrefab()
	{
		return prefab;
	}

	public string GetTaskText()
	{
		if (taskText == null || taskText.IsEmpty)
		{
			return "Not Set";
		}
		// The stored arguments fill the localized string's placeholders.
		return taskText.GetLocalizedString(arguments);
	}

	public bool IsTaskCompleted()
	{
		return bTaskComplete;
	}

	public bool IsTaskHeading()
	{
		return bTaskHeading;
	}
}
