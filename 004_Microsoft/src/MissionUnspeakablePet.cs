/*
 * Mission steps as distinct bit values 1, 2 and 4.
 */
using UnityEngine;

public enum MissionUnspeakablePet
{
	SeenPetShop = 1,
	FirstClue = 2,
	SecondClue = 4
}
