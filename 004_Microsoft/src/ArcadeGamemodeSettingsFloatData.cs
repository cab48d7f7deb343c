/*
 * Float setting asset with a minimum and maximum that the display can read, plus its current value
 * returned boxed through GetValue.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ArcadeGamemodeSettingsFloat", menuName = "ScriptableObjects/Arcade/Gamemode/Settings/ArcadeGamemodeSettingsFloat", order = 1)]
public sealed class ArcadeGamemodeSettingsFloatData : ArcadeGamemodeSettingsData
{
    [SerializeField]
    private float value = 0;

    [SerializeField]
    private float minValue = 0;

    [SerializeField]
    private float maxValue = 0;

    protected override void OnValidate()
    {
        base.OnValidate();

        // Runs after the base lowercases the key; with min 0, max 10 and value 12, validation
        // stores 10.
        value = Mathf.Clamp(value, minValue, maxValue);
    }

    public override object GetValue()
    {
        return value;
    }

    public float GetMinValue()
    {
        return minValue;
    }
    public float GetMaxValue()
    {
        return maxValue;
    }
}
