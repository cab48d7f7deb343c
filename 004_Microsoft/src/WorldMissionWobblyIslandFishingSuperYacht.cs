/// <summary>
/// The super yacht's fishing task: catch every fish, then the found-all-fishes scene plays and the
/// mission is complete.
/// </summary>
public class WorldMissionWobblyIslandFishingSuperYacht : WorldMission
{
    private WorldMissionWobblyIslandFishingSuperYachtData data = new WorldMissionWobblyIslandFishingSuperYachtData();

    public override WorldMissionSaveData GetSaveData()
    {
        return data;
    }

    protected override void OnMissionCheck()
    {
        base.OnMissionCheck();

        if (data.bFoundAllFishesCutscene && !IsCompleted())
        {
            CompleteMission();
        }
    }

    /// <summary>
    /// True once every fish has been caught (the fishing mission's collection is full).
    /// </summary>
    public bool HasCompletedFoundAllFishes()
    {
        if (!UnitySingleton<WorldMissionManager>.InstanceExists)
        {
            return false;
        }
        WorldMissionFishing fishingMission = UnitySingleton<WorldMissionManager>.GetRawInstance().GetFirstMissionByType<WorldMissionFishing>();
        return fishingMission && fishingMission.HasCollectedAllFishes();
    }

    public bool HasCompletedFoundAllFishesCutscene()
    {
        return data.bFoundAllFishesCutscene;
    }

    public void CompleteFoundAllFishesCutscene()
    {
        if (data.bFoundAllFishesCutscene)
        {
            return;
        }
        data.bFoundAllFishesCutscene = true;
        StartMissionIfNotAlready(false);
        SaveMission();
    }
}
