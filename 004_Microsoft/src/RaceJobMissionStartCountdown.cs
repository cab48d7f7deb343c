/*
 * Runs a six-second start countdown that server and clients share. The server's StartCoundown
 * takes a network timestep, starts locally and broadcasts that timestep by RPC, and each client
 * starts from it, so every display counts from one reference. While running, Update works out the
 * whole seconds left and, on each change, raises onCountdownUpdated and updates every local
 * controller's race widget. At zero it also raises onCountdownFinished and hides the widget.
 */
using HawkNetworking;
using System;
using UnityEngine;

public class RaceJobMissionStartCountdown : JobMissionComponent
{
    private const int Seconds = 6;
    private byte RPC_CLIENT_START_COUNTDOWN;
    public Action<ulong> onCountdownUpdated;
    public Action onCountdownFinished;
    /// <summary>
    /// Last second count reported; Update raises an update only when the computed value differs
    /// from it.
    /// </summary>
    ulong timeRemaining;
    ulong startTimestep;
    bool bRunning;
    protected override void Awake()
    {
        base.Awake();
    }
    protected override void RegisterCustomRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterCustomRPCs(networkObject);
        RPC_CLIENT_START_COUNTDOWN = networkObject.RegisterRPC(ClientStartCountdown);
    }
    protected override void Update()
    {
        base.Update();

        if (networkManager && bRunning)
        {
            // The timestep is treated as milliseconds and truncated to whole seconds: 2500 ms
            // elapsed gives (6000 - 2500) / 1000 = 3, and anything past 5000 ms gives 0.
            ulong timeDiff = networkManager.GetTimestep() - startTimestep;
            long time = Seconds * 1000 - (long)timeDiff;

            time /= 1000L;

            if ((long)timeRemaining != time)
            {
                // Reaching zero stops the countdown after one final update carrying 0, which
                // OnCountdownUpdated treats as finished.
                if (time <= 0L)
                {
                    timeRemaining = 0L;
                    bRunning = false;
                }
                else
                {
                    timeRemaining = (ulong)time;
                }

                OnCountdownUpdated(timeRemaining);
            }
        }
    }
    public void StartCoundown()
    {
        if (networkObject == null || !networkManager)
        {
            return;
        }

        if (networkObject.IsServer())
        {
            // The server's own timestep is sent to clients, so every peer measures from the same
            // start.
            ulong startTimestep = networkManager.GetTimestep();
            StartCountdown_Internal(startTimestep);
            networkObject.SendRPC(RPC_CLIENT_START_COUNTDOWN, RPCRecievers.All, startTimestep);
        }
        else
        {
            Debug.LogError("Clients cannot start the countdown");
        }
    }
    public void Show(PlayerController playerController)
    {
        var canvas = GetUIJobCanvas(playerController);
        if (canvas)
        {
            var raceCanvas = canvas.GetUIRaceJobComponentCanvas();
            if (raceCanvas)
            {
                var countdown = raceCanvas.GetStartCountdown();
                if (countdown)
                {
                    countdown.Show();
                }
            }
        }
    }
    public void Hide(PlayerController playerController)
    {
        var canvas = GetUIJobCanvas(playerController);
        if (canvas)
        {
            var raceCanvas = canvas.GetUIRaceJobComponentCanvas();
            if (raceCanvas)
            {
                var countdown = raceCanvas.GetStartCountdown();
                if (countdown)
                {
                    countdown.Hide();
                }
            }
        }
    }
    private void StartCountdown_Internal(ulong startTimestep)
    {
        this.startTimestep = startTimestep;
        bRunning = true;

        // Only controllers local to this peer get the widget shown.
        foreach (var controller in localControllers)
        {
            Show(controller);
        }
    }
    protected override void OnClientJobStarted(PlayerController playerController)
    {
        base.OnClientJobStarted(playerController);

        // A local player joining while the countdown runs still gets the widget.
        if (bRunning)
        {
            Show(playerController);
        }
    }
    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);

        Hide(playerController);
    }
    private void OnCountdownUpdated(ulong seconds)
    {

        onCountdownUpdated?.Invoke(timeRemaining);
        // Zero marks the finish, which fires once because Update stops running after reporting
        // zero.
        bool bFinished = seconds == 0;

        if (bFinished)
        {
            onCountdownFinished?.Invoke();
        }

        foreach (var controller in localControllers)
        {
            var canvas = GetUIJobCanvas(controller);
            if (canvas)
            {
                var raceCanvas = canvas.GetUIRaceJobComponentCanvas();
                if (raceCanvas)
                {
                    var countdown = raceCanvas.GetStartCountdown();
                    if (countdown)
                    {
                        countdown.SetCountdown(seconds);

                        if (bFinished)
                        {
                            // The widget is hidden after a one-second delay, so the 0 stays
                            // briefly visible.
                            countdown.Hide(1.0f);
                        }
                    }
                }
            }
        }
    }
    private void ClientStartCountdown(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already started in StartCoundown, so it ignores its own broadcast.
        if (networkObject.IsServer())
        {
            return;
        }

        ulong startTimestep = reader.ReadUInt64();
        StartCountdown_Internal(startTimestep);
    }
}
