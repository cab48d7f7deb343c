/*
 * Per-player race HUD that switches between no UI, the start countdown and the in-race display.
 * SetMode records the mode, shows or hides the position, stopwatch, start countdown and progress
 * line to match, and then draws once. Update keeps refreshing whichever of the countdown or
 * stopwatch the current mode needs, reading both from the player's WobbleRunPlayerController. The
 * end-of-race countdown timer runs on its own: ShowCountdown starts it, and only the None mode
 * hides it.
 */
using System;
using ModWobblyLife.UI;
using TMPro;
using UnityEngine;

public class UIPlayerBasedWobbleRunGameplayUICanvas : ModUIPlayerBasedCanvas
{
    [SerializeField]
    private GameObject stopwatchGameObject;

    [SerializeField]
    private TextMeshProUGUI stopWatchText;

    [SerializeField]
    private UIRaceJobComponentJobStartCountdown startCountdown;

    [SerializeField]
    private UIPlayerBasedWobbleRunGameplayProgressLine progressLine;

    [SerializeField]
    private UIPlayerBasedWobbleRunGameplayCountdownTimer countdownTimer;

    [SerializeField]
    private UIPlayerBasedWobbleRunGameplayPosition position;

    /// <summary>
    /// Last countdown value pushed to the start countdown; it starts at zero and SetMode does not
    /// reset it.
    /// </summary>
    private ulong previousSecondsLeft;

    /// <summary>
    /// Selects what Update refreshes; only SetMode changes it.
    /// </summary>
    private WobbleRunPlayerController.WobbleRunGameplayUIMode mode = WobbleRunPlayerController.WobbleRunGameplayUIMode.None;

    private void Awake()
    {
        // Every element starts hidden until a mode is set.
        SetMode(WobbleRunPlayerController.WobbleRunGameplayUIMode.None);
    }

    private void Update()
    {
        switch (mode)
        {
            case WobbleRunPlayerController.WobbleRunGameplayUIMode.None:
                break;
            case WobbleRunPlayerController.WobbleRunGameplayUIMode.StartCountdown:
                UpdateCountdown();
                break;
            case WobbleRunPlayerController.WobbleRunGameplayUIMode.Game:
                UpdateStopWatch();
                break;
        }
    }

    private void UpdateCountdown()
    {
        // Without a race controller this returns quietly, and the countdown keeps its last value.
        WobbleRunPlayerController playerController = GetModPlayerController() as WobbleRunPlayerController;
        if (playerController)
        {
            WobbleRunPlayerControllerCountdown controllerCountdown = playerController.GetControllerCountdown();
            if (controllerCountdown)
            {
                ulong durationSeconds = controllerCountdown.GetDurationSeconds();
                // The value is pushed only when it changes, so SetCountdown is not called every
                // frame with the same number.
                if (previousSecondsLeft != durationSeconds)
                {
                    previousSecondsLeft = durationSeconds;
                    if (startCountdown)
                    {
                        startCountdown.SetCountdown(durationSeconds);
                    }
                }
            }
        }
    }

    private void UpdateStopWatch()
    {
        // Local
        WobbleRunPlayerController playerController = GetModPlayerController() as WobbleRunPlayerController;
        if (playerController)
        {
            WobbleRunPlayerControllerStopWatch playerControllerStopWatch = playerController.GetControllerStopWatch();
            if (playerControllerStopWatch)
            {
                // The duration is treated as milliseconds because it feeds
                // TimeSpan.FromMilliseconds.
                ulong milliseconds = playerControllerStopWatch.GetDuration();
                
                if (stopWatchText)
                {
                    TimeSpan ts = TimeSpan.FromMilliseconds(milliseconds);
                    // Builds minutes:seconds. followed by the milliseconds shrunk to 60% with
                    // TextMeshPro rich text, so 83456 gives 1:23.<size=60%>456</size>; seconds are
                    // padded to two digits and milliseconds to three.
                    string timerString = string.Format("{0}:{1:D2}.", ts.Minutes, ts.Seconds, ts.Milliseconds) + "<size=60%>" + string.Format("{0:D3}", ts.Milliseconds) + "</size>";
                    stopWatchText.text = timerString;
                }
            }
        }
    }

    internal void SetMode(WobbleRunPlayerController.WobbleRunGameplayUIMode gameplayUIMode)
    {
        mode = gameplayUIMode;

        switch (gameplayUIMode)
        {
            // Besides clearing the race elements, None also hides the end countdown timer, which
            // the other modes leave as it is.
            case WobbleRunPlayerController.WobbleRunGameplayUIMode.None:
            {
                if (position)
                {
                    position.Hide();
                }

                if (countdownTimer)
                {
                    countdownTimer.Hide();
                }

                if (stopwatchGameObject)
                {
                    stopwatchGameObject.SetActive(false);
                }

                if (startCountdown)
                {
                    startCountdown.gameObject.SetActive(false);
                }

                if (progressLine)
                {
                    progressLine.gameObject.SetActive(false);
                }
            }
            break;
            case WobbleRunPlayerController.WobbleRunGameplayUIMode.StartCountdown:
            {
                if (position)
                {
                    position.Hide();
                }

                if (startCountdown)
                {
                    startCountdown.gameObject.SetActive(true);
                    // Shows 3 at once; UpdateCountdown below replaces it when the controller
                    // reports a value different from the last one pushed.
                    startCountdown.SetCountdown(3);
                }

                if (stopwatchGameObject)
                {
                    stopwatchGameObject.SetActive(false);
                }

                if (progressLine)
                {
                    progressLine.gameObject.SetActive(false);
                }

                // Draws the countdown now, so the first frame after switching does not show a
                // stale value.
                UpdateCountdown();
            }
            break;
            case WobbleRunPlayerController.WobbleRunGameplayUIMode.Game:
            {
                if (position)
                {
                    // Game is the only mode that shows the position indicator.
                    position.Show();
                }

                if (stopwatchGameObject)
                {
                    stopwatchGameObject.SetActive(true);
                }

                if (startCountdown)
                {
                    startCountdown.gameObject.SetActive(false);
                }

                if (progressLine)
                {
                    progressLine.gameObject.SetActive(true);
                }

                // Draws the stopwatch now, so its text is current before the next Update.
                UpdateStopWatch();
            }
            break;
        }
    }

    public void ShowCountdown(ulong endTimestep)
    {
        if (countdownTimer)
        {
            countdownTimer.ShowTimer(endTimestep);
        }
    }
}
