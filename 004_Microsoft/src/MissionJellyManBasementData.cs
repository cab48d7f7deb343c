/*
 * Serializable save record for a basement mission. It holds one-time flags for intro dialogs and
 * for wheel, engine and steering wheel placement, plus two delivered-jelly counts.
 */
using UnityEngine;
using Random = System.Random;

[System.Serializable]
public class MissionJellyManBasementData : WorldMissionSaveData
{
    public bool bUnlockedBasement;
    public bool bBasementIntro;
    public bool bPlacedAllWheels;
    public bool bPlacedWheelsDialogPlayed;
    public bool bEngineRoomIntro;
    public bool bHasPlacedEngine;
    public int jellysDeliveredCount;
    public bool bJellysDeliveredDialog;
    /// <summary>
    /// Kept apart from jellysDeliveredCount, so the two totals can differ.
    /// </summary>
    public int jellysDeliveredInConveyor;
    public bool bPostJellyDeliveredInConveyorComplete;
    public bool bIsJellyCarBuilt;
    public bool bHasPlacedSteeringWheel;
}
