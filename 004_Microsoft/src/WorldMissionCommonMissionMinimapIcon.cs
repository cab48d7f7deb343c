/*
 * Shows or hides a set of minimap icons globally. They are hidden when forced, and otherwise shown
 * only if every requirement is met; a null requirement list counts as met.
 */
using System;
using UnityEngine;

[Serializable]
public class WorldMissionCommonMissionMinimapIcon
{
	[SerializeField]
	private MinimapIcon[] minimapIcons = null;
	[SerializeField]
	private MissionCommonComponentRequirement[] requirements = null;

	public void Check(bool bForceHide)
	{
		bool bShouldShow = !bForceHide;

		if (!bForceHide)
		{
			if (requirements != null)
			{
				for (int i = 0; i < requirements.Length; i++)
				{
					bShouldShow &= requirements[i].IsRequirementsMet();
				}
			}
		}

		if (minimapIcons != null)
		{
			for (int i = 0; i < minimapIcons.Length; i++)
			{
				minimapIcons[i].SetGlobalVisible(bShouldShow);
			}
		}
	}
}
