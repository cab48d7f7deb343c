/*
 * Per-player canvas that owns the job HUD widgets (timer, stopwatch, icon objective, arrow and
 * answer buttons) and a left anchor transform. It force-hides every widget in Awake. After that,
 * callers show or hide each widget through the wrapper methods, which do nothing when a widget is
 * not assigned. The timer and the icon objective are handed out directly so callers can set their
 * contents.
 */
using UnityEngine;

public class UIJobComponentCanvas : UIPlayerBasedCanvas
{
    [SerializeField]
    UIJobComponentJobTimer jobTimer = null;

    [SerializeField]
    UIJobComponentJobStopwatch jobStopwatch = null;

    [SerializeField]
    UIJobComponentJobIconObjective jobObjective = null;

    [SerializeField]
    UIJobComponentJobArrow jobArrow = null;

    [SerializeField]
    UIJobComponentJobAnswerButtons jobAnswerButtons = null;

    [SerializeField]
    Transform leftTransform = null;



    protected override void Awake()
    {
        base.Awake();

        jobTimer?.ForceHide();
        jobStopwatch?.ForceHide();
        jobObjective?.ForceHide();
        jobArrow?.ForceHide();
        jobAnswerButtons?.ForceHide();
    }

    public void SetJobStopwatch(ulong timerInMiliseconds)
    {
        if (jobStopwatch)
        {
            // Splits the milliseconds into minutes, seconds and milliseconds. For example, 125432
            // gives ts 125 and ms 432, then 2 minutes and 5 seconds, shown as 02:05:432. D2 is
            // only a minimum width, so 100 minutes shows as 100.
            ulong ts = timerInMiliseconds / 1000;
            ulong ms = timerInMiliseconds % 1000;
            ulong mins = ts / 60;
            ulong secs = ts % 60;

            string newString = mins.ToString("D2") + ":" + secs.ToString("D2") + ":" + ms.ToString("D3");
            jobStopwatch.SetTimerText(newString);
        }
    }

    public void ShowJobStopwatch()
    {
        if (jobStopwatch)
        {
            jobStopwatch.Show();
        }
    }

    public void HideJobStopwatch()
    {
        if (jobStopwatch)
        {
            jobStopwatch.Hide();
        }
    }

    public void ShowArrow()
    {
        if (jobArrow)
        {
            jobArrow.Show();
        }
    }

    public void HideArrow()
    {
        if (jobArrow)
        {
            jobArrow.Hide();
        }
    }

    public void ShowAwnserButtons(System.Action<PlayerController, JobAnswerButtonType> onButtonClicked)
    {
        if (jobAnswerButtons)
        {
            jobAnswerButtons.Show(onButtonClicked);
        }
    }

    public void HideAwnserButtons()
    {
        if (jobAnswerButtons)
        {
            jobAnswerButtons.Hide();
        }
    }

    public UIJobComponentJobIconObjective GetJobIconObjective()
    {
        return jobObjective;
    }

    public UIJobComponentJobTimer GetJobTimer()
    {
        return jobTimer;
    }

    public Transform GetLeftTransform()
    {
        return leftTransform;
    }
}
