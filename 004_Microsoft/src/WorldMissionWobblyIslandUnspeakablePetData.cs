/*
 * The save object for this mission, adding a completion field of type MissionUnspeakablePet to the
 * base fields.
 */
using UnityEngine;

[System.Serializable]
public class WorldMissionWobblyIslandUnspeakablePetData : WorldMissionSaveData
{
    public MissionUnspeakablePet completion;
}
