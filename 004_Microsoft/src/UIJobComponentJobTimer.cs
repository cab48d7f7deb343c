/*
 * Per-player job timer widget that writes a given string into its TextMeshPro text.
 */
using UnityEngine;
using TMPro;

public class UIJobComponentJobTimer : UIPlayerBasedElement
{
    [SerializeField]
    TextMeshProUGUI timerText = null;

    public void SetTimerText(string text)
    {
        if (timerText)
        {
            timerText.text = text;
        }
    }
}
