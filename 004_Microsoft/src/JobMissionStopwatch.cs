/*
 * Tracks how much time each player has spent since the job started. Each player gets a
 * MissionStopwatchPlayerData, created on the server or client start hook and removed on finish.
 * Every Update advances all entries. A started entry computes the current network timestep minus
 * its start timestep and raises onStopwatchUpdated only when that value changes. On a client
 * start, the player's component canvas subscribes to this event, shows the stopwatch, and all
 * entries are restarted from the job start timestep; on finish, the handler is detached and the
 * stopwatch hidden.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

//~~~~~~~~~~~
//Data per player
internal class MissionStopwatchPlayerData
{
    /// <summary>
    /// The value passed is the timestep difference computed in Update.
    /// </summary>
    public delegate void StopwatchUpdated(ulong miliseconds);
    public event StopwatchUpdated onStopwatchUpdated;

    private PlayerController controller;
    /// <summary>
    /// Initialised from the job start timestep and replaced by StartStopwatch.
    /// </summary>
    private ulong startTimestep = 0;
    private ulong currentStopwatchMiliseconds = 0;
    private bool bStarted = false;
    private JobMissionStopwatch stopwatchMission;

    public MissionStopwatchPlayerData(PlayerController controller, JobMissionStopwatch stopwatchMission)
    {
        this.controller = controller;
        this.stopwatchMission = stopwatchMission;

        if (stopwatchMission) {
            startTimestep = stopwatchMission.GetJobStartedTimestep();
        }
    }

    public void Update()
    {
        if (bStarted) {
            //current time - time it was started
            ulong currentTime = HawkNetworkManager.DefaultInstance.GetTimestep() - startTimestep;
            // The event fires only when the value changes, so frames where the timestep has not
            // moved do not touch the UI.
            if (currentStopwatchMiliseconds != currentTime) {
                currentStopwatchMiliseconds = currentTime;
                onStopwatchUpdated?.Invoke(currentStopwatchMiliseconds);
            }
        }
    }

    public void StartStopwatch()
    {
        // Uses the current timestep, so the count starts from zero now.
        StartStopwatch(HawkNetworkManager.DefaultInstance.GetTimestep());
    }

    public void StartStopwatch(ulong serverStartTimestep)
    {
        startTimestep = serverStartTimestep;
        bStarted = true;
    }

    public void StopStopwatch()
    {
        bStarted = false;
    }

    public PlayerController GetPlayerController()
    {
        return controller;
    }

    public ulong GetTime()
    {
        return currentStopwatchMiliseconds;
    }

    public bool IsValid()
    {
        return controller != null;
    }
}

//~~~~~~~~~~~


[DisallowMultipleComponent]
public class JobMissionStopwatch : JobMissionComponent
{
    protected override void Awake()
    {
        base.Awake();
    }


    protected override void OnServerJobStarted_Player(PlayerController playerController)
    {
        base.OnServerJobStarted_Player(playerController);
        GetOrCreateData(playerController);
    }

    protected override void OnServerJobFinished_Player(PlayerController playerController)
    {
        base.OnServerJobFinished_Player(playerController);
        RemoveData(playerController);
    }

    protected override void Update()
    {
        base.Update();

        foreach (MissionStopwatchPlayerData p in playersData) {
            p.Update();
        }
    }

    public void StartStopwatch()
    {
        StartStopwatch(HawkNetworkManager.DefaultInstance.GetTimestep());
    }

    public void StartStopwatch(ulong serverStartTimestep)
    {
        // Every entry is restarted with the same start, so all players show the same elapsed time.
        foreach (MissionStopwatchPlayerData p in playersData) {
            p.StartStopwatch(serverStartTimestep);
        }
    }

    public void StopStopwatch()
    {
        foreach (MissionStopwatchPlayerData p in playersData) {
            p.StopStopwatch();
        }
    }

    protected override void OnClientJobStarted(PlayerController playerController)
    {
        base.OnClientJobStarted(playerController);
        MissionStopwatchPlayerData playerStopwatch = GetOrCreateData(playerController);
        UIPlayerBasedJobCanvas uiJobCanvas = playerController.GetPlayerBasedUI().GetUIJobCanvas();

        if (playerStopwatch != null && uiJobCanvas) {
            UIJobComponentCanvas componentCanvas = uiJobCanvas.GetUIJobComponentCanvas();
            if (componentCanvas) {
                playerStopwatch.onStopwatchUpdated += componentCanvas.SetJobStopwatch;
                // The current value is pushed at once so the display is correct before the first
                // change event.
                componentCanvas.SetJobStopwatch(playerStopwatch.GetTime());
                componentCanvas.ShowJobStopwatch();
            }
        }

        // Passing the job's own start timestep keeps the elapsed time anchored to when the job
        // began, not to when this client started it.
        StartStopwatch(GetJobStartedTimestep());
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);
        // Uses Find rather than GetOrCreateData, so finishing never creates an entry.
        MissionStopwatchPlayerData playerStopwatch = playersData.Find(x => x.GetPlayerController() == playerController);
        UIPlayerBasedJobCanvas uiJobCanvas = playerController.GetPlayerBasedUI().GetUIJobCanvas();

        if (uiJobCanvas) {
            UIJobComponentCanvas componentCanvas = uiJobCanvas.GetUIJobComponentCanvas();
            if (componentCanvas) {
                if (playerStopwatch != null) {
                    // The canvas handler is detached before the entry is removed, so the canvas
                    // stops receiving updates.
                    playerStopwatch.onStopwatchUpdated -= componentCanvas.SetJobStopwatch;
                }
                componentCanvas.HideJobStopwatch();
            }
        }

        RemoveData(playerController);
    }

    private MissionStopwatchPlayerData GetOrCreateData(PlayerController playerController)
    {
        MissionStopwatchPlayerData playerStopwatch = playersData.Find(x => x.GetPlayerController() == playerController);
        if (playerStopwatch == null) {
            playerStopwatch = new MissionStopwatchPlayerData(playerController, this);
            playersData.Add(playerStopwatch);
        }

        return playerStopwatch;
    }

    private void RemoveData(PlayerController playerController)
    {
        // Also removes entries whose controller has been destroyed, since Unity's bool check
        // treats a destroyed object as false.
        playersData.RemoveAll(x => !x.GetPlayerController() || x.GetPlayerController() == playerController);
    }

    /// <summary>
    /// Server and client hooks share this list. Because lookup is by controller, both paths running
    /// in one process reuse a single entry for each player.
    /// </summary>
    List<MissionStopwatchPlayerData> playersData = new List<MissionStopwatchPlayerData>();
}
