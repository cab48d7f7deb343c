/*
 * Shows a download percentage as text with a percent sign, so 40 becomes "40%".
 */
using TMPro;
using UnityEngine;

public class UIArcadeLobbyLargeScreenPlayerSlotDownload : UIElement
{
    [SerializeField]
    private TextMeshProUGUI downloadPercentageText;

    public void SetPercentage(int percent)
    {
        if (downloadPercentageText)
        {
            downloadPercentageText.text = percent.ToString() + "%";
        }
    }
}
