/*
 * Money kinds as bit values: None is zero, then 1, 2, 4 and 8.
 */
using UnityEngine;

public enum MoneyType
{
	None = 0,
	MoneyBag = 1,
	Artifact = 2,
	Treasure = 4,
	Fish = 8
}
