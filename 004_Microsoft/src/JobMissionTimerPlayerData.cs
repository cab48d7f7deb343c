/*
 * Per-player countdown for a JobMissionTimer. Remaining time starts at the mission's timer seconds
 * × 1000. Each Update recomputes it as that total minus the timesteps elapsed since startTimestep,
 * clamps it at zero and raises onTimeUpdated when it changes. Once it reaches zero, Update stops
 * changing it and HasRanOutOfTime returns true. ToString formats the remaining time as seconds or
 * minutes:seconds.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

//~~~~~~~~~~~
//Data per player
internal class JobMissionTimerPlayerData
{
    public delegate void TimeUpdated(JobMissionTimerPlayerData timeData);
    public TimeUpdated onTimeUpdated;

    private PlayerController controller;
    private ulong timeRemaining = 0;
    private ulong startTimestep = 0;

    private JobMissionTimer timerMission;

    public JobMissionTimerPlayerData(PlayerController controller, JobMissionTimer timerMission)
    {
        this.controller = controller;
        this.timerMission = timerMission;

        if (timerMission){
            startTimestep = timerMission.GetJobStartedTimestep();
            timeRemaining = timerMission.GetJobTimerInSeconds() * 1000;
        }
    }

    public void Update()
    {
        // Once time reaches zero, or when there is no timer mission, updates stop. A 0-second
        // timer therefore never updates.
        if (timeRemaining > 0 && timerMission) {

            //current time - time it was started
            ulong startElapsed = HawkNetworkManager.DefaultInstance.GetTimestep() - startTimestep;
            // Signed arithmetic lets an overrun go negative so it can be clamped. Example: a 60 s
            // timer gives 60000, and 1500 elapsed leaves 58500.
            long newTime = ((long)timerMission.GetJobTimerInSeconds() * 1000) - (long)startElapsed;

            if ((long)timeRemaining != newTime) {
                if (newTime <= 0) {
                    timeRemaining = 0;
                }
                else {
                    timeRemaining = (ulong)newTime;
                }

                onTimeUpdated?.Invoke(this);
            }

        }
    }

    public override string ToString()
    {
        string timerText = "";
        // Example: 75000 gives 75 seconds, which is 1 minute and 15 seconds, shown as "01:15".
        // 9000 gives "09", with no minutes part.
        ulong seconds = timeRemaining / 1000;
        ulong minutes = seconds / 60;
        ulong remainingSeconds = seconds % 60;

        if (minutes == 0) {
            timerText = remainingSeconds.ToString("D2");
        }
        else {
            timerText = minutes.ToString("D2") + ":" + remainingSeconds.ToString("D2");
        }

        return timerText;
    }

    public PlayerController GetPlayerController()
    {
        return controller;
    }

    public void SetStartTimestep(ulong startTimestep)
    {
        this.startTimestep = startTimestep;
    }

    public bool HasRanOutOfTime()
    {
        return timeRemaining == 0;
    }

    public bool IsValid()
    {
        return controller != null;
    }

    public ulong GetTimeRemaining()
    {
        return timeRemaining;
    }
}
