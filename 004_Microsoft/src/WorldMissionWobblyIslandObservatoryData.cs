/*
 * Serializable save record with intro, correct-codes and delivered flags for an observatory
 * mission.
 */
using UnityEngine;

[System.Serializable]
public class WorldMissionWobblyIslandObservatoryData : WorldMissionSaveData
{
    public bool bIntro;
    public bool bCorrectCodes;
    public bool bDelivered;
}
