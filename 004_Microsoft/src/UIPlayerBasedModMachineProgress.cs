/*
 * A progress bar that takes reports through IProgress<float>. It shows each value by scaling a bar
 * along x and printing a whole-number percentage.
 */
using System;
using UnityEngine;
using TMPro;

public class UIPlayerBasedModMachineProgress : UIElement, IProgress<float>
{
    [SerializeField] private GameObject progress = default;
    [SerializeField] private TextMeshProUGUI progressText = default;

    public void Report(float value)
    {
        SetProgressValue(value);
    }

    public void SetProgressValue(float value)
    {
        if (progress)
        {
            Vector3 localScale = progress.transform.localScale;
            // The bar width is clamped to 0 through 1, but the text is not. A value of 1.25 shows
            // a full bar and 125%.
            localScale.x = Mathf.Clamp01(value);
            progress.transform.localScale = localScale;

            // The cast truncates, so 0.999 shows 99%.
            int percentage = (int)(value * 100);
            progressText.text = percentage.ToString() + "%";
        }
    }
}
