/*
 * Per-player stopwatch widget holding a job icon and a legacy UI Text for the time string that
 * UIJobComponentCanvas.SetJobStopwatch formats.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIJobComponentJobStopwatch : UIPlayerBasedElement
{
    [SerializeField]
    Image jobIcon = null;

    [SerializeField]
    Text timerText = null;


    public void SetJobIcon(Sprite icon)
    {
        if (jobIcon)
        {
            jobIcon.sprite = icon;
        }
    }

    public void SetTimerText(string text)
    {
        if (timerText)
        {
            timerText.text = text;
        }
    }
}
