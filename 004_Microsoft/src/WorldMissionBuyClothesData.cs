/// <summary>
/// Save data type with no fields beyond those of WorldMissionSaveData.
/// </summary>
public class WorldMissionBuyClothesData : WorldMissionSaveData
{
}
