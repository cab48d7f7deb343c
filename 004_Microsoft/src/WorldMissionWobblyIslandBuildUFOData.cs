/// <summary>
/// Save data of the build the UFO mission: its first scene and the parts collected (bit flags).
/// </summary>
[System.Serializable]
public class WorldMissionWobblyIslandBuildUFOData : WorldMissionSaveData
{
    public bool bInitial;
    public MissionBuildUFOPart collectedMask;
}
