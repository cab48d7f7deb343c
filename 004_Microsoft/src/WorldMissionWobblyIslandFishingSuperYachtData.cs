/// <summary>
/// Save data of the super yacht fishing mission: whether the found-all-fishes scene has played.
/// </summary>
[System.Serializable]
public class WorldMissionWobblyIslandFishingSuperYachtData : WorldMissionSaveData
{
    public bool bFoundAllFishesCutscene;
}
