/*
 * Holds one integer game-mode setting as a creatable editor asset. GetValue hands back the stored
 * number boxed as an object, and GetMinValue and GetMaxValue expose its bounds so other code can
 * limit edits to them.
 */
using UnityEngine;
using UnityEngine.Localization;
using TMPro;

[CreateAssetMenu(fileName = "ArcadeGamemodeSettingsInt", menuName = "ScriptableObjects/Arcade/Gamemode/Settings/ArcadeGamemodeSettingsInt", order = 1)]
public sealed class ArcadeGamemodeSettingsIntData : ArcadeGamemodeSettingsData
{
    [SerializeField] private int value = default;
    [SerializeField] private int minValue = default;
    [SerializeField] private int maxValue = default;

    protected override void OnValidate()
    {
        base.OnValidate();
        // Unity runs OnValidate in the editor when the asset is loaded or a field is edited, so an
        // out-of-range value is corrected as it is saved. For example, 12 with a range of 0 to 10
        // becomes 10.
        value = Mathf.Clamp(value, minValue, maxValue);
    }

    public override object GetValue()
    {
        return value;
    }

    public int GetMinValue()
    {
        return minValue;
    }

    public int GetMaxValue()
    {
        return maxValue;
    }
}
