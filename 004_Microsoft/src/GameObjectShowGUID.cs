/*
 * Shows or hides all assigned objects together, skipping empty array slots.
 */
using UnityEngine;

public class GameObjectShowGUID : MonoBehaviour, IShowGUID
{
	[SerializeField]
	private GameObject[] visibleObjects;

	public void SetVisible(bool bVisible)
	{
		for(int i = 0; i < visibleObjects.Length; i++)
		{
			if (visibleObjects[i])
			{
				visibleObjects[i].SetActive(bVisible);
			}
		}
	}
}
