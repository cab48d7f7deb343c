/*
 * Five rarity tiers, ordered from Junk at 0 to Special at 4.
 */
using UnityEngine;

public enum FishCatchableRarity
{
	Junk,
	Common,
	Uncommon,
	Rare,
	Special
}
