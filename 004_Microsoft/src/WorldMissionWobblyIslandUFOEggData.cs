/*
 * The save object for this mission, adding bHandedRecipe to the base fields, all serialized to
 * JSON together.
 */
using UnityEngine;

[System.Serializable]
public class WorldMissionWobblyIslandUFOEggData : WorldMissionSaveData
{
	public bool bHandedRecipe;
}
