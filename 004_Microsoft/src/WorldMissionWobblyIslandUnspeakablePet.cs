/// <summary>
/// The unspeakable pet: the steps seen so far (pet shop, first and second clue) are saved as bit
/// flags; the last pet scene completes the mission.
/// </summary>
public class WorldMissionWobblyIslandUnspeakablePet : WorldMission
{
    private WorldMissionWobblyIslandUnspeakablePetData data = new WorldMissionWobblyIslandUnspeakablePetData();

    public override WorldMissionSaveData GetSaveData()
    {
        return data;
    }

    private bool Has(MissionUnspeakablePet step)
    {
        return (data.completion & step) != 0;
    }

    public void Set(MissionUnspeakablePet step, bool bDone)
    {
        if (Has(step) == bDone)
        {
            return;
        }

        if (bDone)
        {
            data.completion |= step;
            StartMissionIfNotAlready();
        }
        else
        {
            data.completion &= ~step;
        }
        SaveMission();
    }
}
