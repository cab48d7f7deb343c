/*
 * A persistent singleton that keeps every registered TreasureSpot and finds the nearest one that
 * has not been dug.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.Persistent, true, "", false, true)]
public class TreasureSpotManager : UnitySingleton<TreasureSpotManager>
{
	private List<TreasureSpot> treasureSpots = new List<TreasureSpot>();

	/// <summary>
	/// There is no duplicate check, so a spot assigned twice is listed twice.
	/// </summary>
	public void Assign(TreasureSpot treasureSpot)
	{
		treasureSpots.Add(treasureSpot);
	}

	public void Unassign(TreasureSpot treasureSpot)
	{
		treasureSpots.RemoveSwapBack(treasureSpot);
	}

	public TreasureSpot GetNearestTreasureSpot(Vector3 point, out float distance)
	{
		// Returns null with distance float.MaxValue when no undug spot exists; because the
		// comparison is strict, ties keep the earlier spot in the list.
		distance = float.MaxValue;
		TreasureSpot result = null;
		for (int i = 0; i < treasureSpots.Count; i++)
		{
			if (!treasureSpots[i].HasBeenDug())
			{
				float magnitude = (point - treasureSpots[i].transform.position).magnitude;
				if (magnitude < distance)
				{
					distance = magnitude;
					result = treasureSpots[i];
				}
			}
		}
		return result;
	}
}
