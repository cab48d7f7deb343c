/*
 * Holds a game-mode setting whose value is one entry of a list of localized strings, picked by a
 * stored index. Other code can read the whole list or look up an entry's position in it.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;
using TMPro;

[CreateAssetMenu(fileName = "ArcadeGamemodeSettingsString", menuName = "ScriptableObjects/Arcade/Gamemode/Settings/ArcadeGamemodeSettingsString", order = 1)]
public sealed class ArcadeGamemodeSettingsStringData : ArcadeGamemodeSettingsData
{
    [SerializeField] private int valueIndex = default;
    [SerializeField] private LocalizedString[] values = null;

    protected override void OnValidate()
    {
        base.OnValidate();
        // Keeps the index inside the array. For example, with three entries, an index of 5 is
        // stored as 2.
        valueIndex = Mathf.Clamp(valueIndex, 0, values.Length - 1);
    }

    public override object GetValue()
    {
        // Returns the LocalizedString object itself, not its translated text.
        return values[valueIndex];
    }

    public int GetValueIndex()
    {
        return valueIndex;
    }

    public int GetIndexOf(LocalizedString localizedString)
    {
        // Array.IndexOf compares entries with Equals and returns -1 when the string is not in the
        // list.
        return Array.IndexOf(values, localizedString);
    }

    public LocalizedString[] GetValues()
    {
        return values;
    }
}
