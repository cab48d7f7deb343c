/*
 * Keeps one screen marker per WorldIcon on this player's canvas, keyed by the WorldIcon. Adding
 * creates the marker through UIPlayerBasedWorldIcon.CreateInstance, and removing releases its
 * GameObject and drops the entry.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class UIPlayerBasedGameplayWorldIconCanvas : UIPlayerBasedCanvas
{
	[SerializeField]
	private UIPlayerBasedWorldIcon worldIconPrefab;

	private Dictionary<WorldIcon, UIPlayerBasedWorldIcon> uiWorldIcons = new Dictionary<WorldIcon, UIPlayerBasedWorldIcon>();
	public void AddWorldIcon(WorldIcon worldIcon)
	{
		if (worldIcon == null)
		{
			return;
		}
		UIPlayerBasedWorldIcon uiWorldIcon = UIPlayerBasedWorldIcon.CreateInstance(worldIconPrefab, this, worldIcon);
		if (uiWorldIcon != null)
		{
			// Dictionary.Add throws if the same WorldIcon is added twice without a RemoveWorldIcon
			// in between.
			uiWorldIcons.Add(worldIcon, uiWorldIcon);
		}
	}

	public void RemoveWorldIcon(WorldIcon worldIcon)
	{
		if (worldIcon != null)
		{
			UIPlayerBasedWorldIcon value = null;
			if (uiWorldIcons.TryGetValue(worldIcon, out value))
			{
				if (value != null)
				{
					AddressablesHelper.DestroyRelease(value.gameObject);
				}
				uiWorldIcons.Remove(worldIcon);
			}
		}
	}
}
