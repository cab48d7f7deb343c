/// <summary>
/// The museum's intro: played once, which completes the mission.
/// </summary>
public class WorldMissionWobblyIslandMuseumIntro : WorldMission
{
    private MissionWobblyIslandMuseumIntroData data = new MissionWobblyIslandMuseumIntroData();

    public override WorldMissionSaveData GetSaveData()
    {
        return data;
    }

    protected override void OnMissionCheck()
    {
        base.OnMissionCheck();

        // Completion needs only the intro flag; the IsCompleted test keeps CompleteMission from
        // being called again on later checks.
        if (data.bIntroTriggered && !IsCompleted())
        {
            CompleteMission();
        }
    }

    public bool HasPlayedIntro()
    {
        return data.bIntroTriggered;
    }

    public void TriggerPlayedIntro()
    {
        if (data.bIntroTriggered)
        {
            return;
        }
        // Sets the flag, starts the mission and saves; the mission completes at the next
        // OnMissionCheck, not here.
        data.bIntroTriggered = true;
        StartMissionIfNotAlready();
        SaveMission();
    }
}
