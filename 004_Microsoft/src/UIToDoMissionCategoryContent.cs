/*
 * Serializable pairing of a mission category with its header RectTransform.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public class UIToDoMissionCategoryContent
{
	public WorldMissionCategory category;

	public RectTransform content;
}
