/*
 * Setting asset that holds one boolean and returns it boxed through the base GetValue.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ArcadeGamemodeSettingsBool", menuName = "ScriptableObjects/Arcade/Gamemode/Settings/ArcadeGamemodeSettingsBool", order = 1)]
public sealed class ArcadeGamemodeSettingsBoolData : ArcadeGamemodeSettingsData
{
    [SerializeField]
    private bool value = false;

    public override object GetValue()
    {
        return value;
    }
}
