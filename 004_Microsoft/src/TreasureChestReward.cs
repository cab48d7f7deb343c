/*
 * Serializable pair of a GUID string and a RewardData array.
 */
using System;

[Serializable]
public class TreasureChestReward
{
	public string guid;

	public RewardData[] rewards;
}
