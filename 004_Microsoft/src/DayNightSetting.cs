using System;
using UnityEngine;

/// <summary>
/// The look of one phase of the day (morning, midday, evening, midnight) that the day and night
/// cycle blends between.
/// </summary>
[Serializable]
public class DayNightSetting
{
    [Tooltip("Reshapes the blend progress from this phase to the next")]
    public AnimationCurve lightCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
    public Color skyboxTint = Color.white;
    public Color fogColour = Color.grey;
    public Color ambientLight = Color.grey;
}
