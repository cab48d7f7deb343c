/*
 * Keeps three one-shot flags in the save data. Each setter returns early if its flag is set;
 * otherwise it sets the flag and calls Updated, which raises onUpdated with this mission and then
 * saves. Only PlayedIntro starts the mission, and OnMissionCheck completes it on bDelivered alone.
 */
using System;

/// <summary>
/// The observatory: the intro, entering the correct codes and the delivery that completes the
/// mission; every step is saved and reported through onUpdated.
/// </summary>
public class WorldMissionWobblyIslandObservatory : WorldMission
{
    public Action<WorldMissionWobblyIslandObservatory> onUpdated;

    private WorldMissionWobblyIslandObservatoryData data = new WorldMissionWobblyIslandObservatoryData();

    public override WorldMissionSaveData GetSaveData()
    {
        return data;
    }

    protected override void OnMissionCheck()
    {
        base.OnMissionCheck();

        if (data.bDelivered && !IsCompleted())
        {
            CompleteMission();
        }
    }

    public bool HasPlayedIntro()
    {
        return data.bIntro;
    }

    public void PlayedIntro()
    {
        if (data.bIntro)
        {
            return;
        }
        data.bIntro = true;
        StartMissionIfNotAlready();
        Updated();
    }

    public bool HasDoneCorrectCodes()
    {
        return data.bCorrectCodes;
    }

    public void OnCorrectCodes()
    {
        if (data.bCorrectCodes)
        {
            return;
        }
        data.bCorrectCodes = true;
        Updated();
    }

    public bool HasDelivered()
    {
        return data.bDelivered;
    }

    /// <summary>
    /// Delivered tests neither bCorrectCodes nor bIntro, so completion follows any call here.
    /// </summary>
    public void Delivered()
    {
        if (data.bDelivered)
        {
            return;
        }
        data.bDelivered = true;
        Updated();
    }

    private void Updated()
    {
        // Listeners get the mission itself and read whichever flags they need; they run before
        // SaveMission.
        onUpdated?.Invoke(this);
        SaveMission();
    }
}
