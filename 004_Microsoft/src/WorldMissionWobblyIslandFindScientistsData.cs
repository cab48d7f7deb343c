/// <summary>
/// Save data of the find the scientists mission: its intro, the leader's first talk and the
/// scientists found (bit flags).
/// </summary>
[System.Serializable]
public class WorldMissionWobblyIslandFindScientistsData : WorldMissionSaveData
{
    public bool bIntro;
    public bool bLeaderInitial;
    public FindScientistsType foundScientists;
}
