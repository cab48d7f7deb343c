/*
 * Turns configured entries into developer menu items. Each entry with a title becomes a menu
 * action that applies all of its variable setters with `Apply(true)`.
 */
using System;
using UnityEngine;

[Serializable]
public class MissionCommonComponentDevMenuData
{
	public string title;

	public MissionCommonVarSetter[] applyVarSetters;
}
public class MissionCommonComponentDevMenu : MonoBehaviour
{
	public delegate void MissionDevMenuAdd(string title, Action callback);

	public delegate void MissionDevMenuRemove(string title);

	[SerializeField]
	private MissionCommonComponentDevMenuData[] menuDatas;

	public void SetupDevMenu(MissionDevMenuAdd addToDevMenu, MissionDevMenuRemove removeFromDevMenu)
	{
		foreach (MissionCommonComponentDevMenuData menuData in menuDatas)
		{
			// The closure captures this per-entry local, so each menu item applies the setters of
			// its own entry.
			MissionCommonComponentDevMenuData selectedData = menuData;
			// Entries with an empty title are skipped. If `addToDevMenu` is null, no items are
			// added at all.
			if (!string.IsNullOrEmpty(selectedData.title) && addToDevMenu != null)
			{
				addToDevMenu(selectedData.title, delegate
				{
					foreach (MissionCommonVarSetter missionCommonVarSetter in selectedData.applyVarSetters)
					{
						missionCommonVarSetter.Apply(true);
					}
				});
			}
		}
	}
}
