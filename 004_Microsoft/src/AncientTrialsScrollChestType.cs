/*
 * Scroll chest caves as distinct bit values 1, 2, 4 and 8, which can be OR-ed into a mask.
 */
using FMODUnity;
using UnityEngine;

public enum AncientTrialsScrollChestType
{
	PondCave = 1,
	CoinCave = 2,
	ZiplineCave = 4,
	FallingRocksCave = 8
}
