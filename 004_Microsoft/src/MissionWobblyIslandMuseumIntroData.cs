/*
 * Save record holding one flag: whether the museum intro triggered.
 */
using UnityEngine;

public class MissionWobblyIslandMuseumIntroData : WorldMissionSaveData
{
    public bool bIntroTriggered;
}
