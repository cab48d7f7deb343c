/*
 * Reward kinds, from MoneyBag at 0 through Pet at 4.
 */
using Facepunch.Steamworks;
using UnityEngine;

public enum RewardType
{
	MoneyBag,
	Money,
	Clothes,
	Vehicle,
	Pet
}
