/// <summary>
/// Mission with no save data: GetSaveData always returns null.
/// </summary>
public class WorldMissionNone : WorldMission
{
	#region Functions
	public override WorldMissionSaveData GetSaveData()
	{
		return null;
	}
	#endregion
}
