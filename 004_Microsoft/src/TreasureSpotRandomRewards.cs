/*
 * At Start, draws a random number of entries from randomRewards, with repeats possible, and gives
 * them to the sibling TreasureSpot, replacing its serialized rewards.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(TreasureSpot))]
public class TreasureSpotRandomRewards : MonoBehaviour
{
	[SerializeField]
	private TreasureDugReward[] randomRewards;

	[SerializeField]
	private int randomCountMax = 1;

	private void Start()
	{
		if (randomRewards == null || randomRewards.Length == 0)
		{
			return;
		}
		// The int overload of Random.Range excludes the maximum, so count runs from 1 to
		// randomCountMax-1; with the default of 1, the call Range(1,1) returns 1.
		int count = Random.Range(1, randomCountMax);
		List<TreasureDugReward> rewards = new List<TreasureDugReward>(count);
		for (int i = 0; i < count; i++)
		{
			TreasureDugReward treasureDugReward = randomRewards[Random.Range(0, randomRewards.Length)];
			if (treasureDugReward != null)
			{
				rewards.Add(treasureDugReward);
			}
		}
		if (rewards.Count <= 0)
		{
			return;
		}
		TreasureSpot treasureSpot = GetComponent<TreasureSpot>();
		if (treasureSpot)
		{
			treasureSpot.SetRewards(rewards.ToArray());
		}
	}
}
