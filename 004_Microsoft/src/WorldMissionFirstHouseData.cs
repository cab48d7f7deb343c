/// <summary>
/// Save data that adds nothing to what WorldMissionSaveData holds.
/// </summary>
public class WorldMissionFirstHouseData : WorldMissionSaveData
{

}
