/*
 * Shows a whole-second countdown toward a network timestep. ShowTimer stores the target, plays a
 * start sound and draws the value at once. Update then recomputes the value every frame from the
 * network manager's current timestep and plays a tick sound each time the value changes within the
 * last ten seconds. Once the target is reached, the text reads zero and the element hides.
 */
using HawkNetworking;
using TMPro;
using UnityEngine;

public class UIPlayerBasedWobbleRunGameplayCountdownTimer : UIElement
{
    [SerializeField]
    private TextMeshProUGUI timerText;

    /// <summary>
    /// Network timestep at which the countdown reaches zero; only ShowTimer sets it.
    /// </summary>
    ulong endTimestep;
    /// <summary>
    /// Last whole-second value seen, so the tick sound plays once per change and not on every
    /// frame.
    /// </summary>
    int lastSeconds;

    [SerializeField]
    [FMODUnity.EventRef]
    private string countdownTimeOneshot = "event:/UI/UI_Arcade_GameMode_CountdownTimer";

    [SerializeField]
    [FMODUnity.EventRef]
    private string startCountdownTimeOneshot = "event:/UI/UI_Arcade_WobbleRun_FinishCountdown";

    public void ShowTimer(ulong endTimestep)
    {
        this.endTimestep = endTimestep;

        if (!string.IsNullOrEmpty(startCountdownTimeOneshot))
        {
            FMODUnity.RuntimeManager.PlayOneShot(startCountdownTimeOneshot);
        }

        Show();
        UpdateTimer();
    }

    private void Update()
    {
        UpdateTimer();
    }

    private void UpdateTimer()
    {
        ulong timestep = HawkNetworkManager.DefaultInstance.GetTimestep();
        if (endTimestep > timestep)
        {
            // The difference is divided by 1000, so timesteps are treated as milliseconds, and the
            // added one rounds up: 2500 left gives 2 + 1 = 3, and 999 left gives 1.
            int secondsLeft = (int)((endTimestep - timestep) / 1000) + 1;
            if (lastSeconds != secondsLeft)
            {
                lastSeconds = secondsLeft;
                if (secondsLeft > 0 && secondsLeft <= 10)
                {
                    if (!string.IsNullOrEmpty(countdownTimeOneshot))
                    {
                        FMODUnity.RuntimeManager.PlayOneShot(countdownTimeOneshot);
                    }
                }
            }

            if (timerText)
            {
                timerText.text = secondsLeft.ToString();
            }
        }
        else
        {
            OnTimerFinished();
        }
    }

    private void OnTimerFinished()
    {
        if (timerText)
        {
            timerText.text = 0.ToString();
        }

        Hide();
    }
}
