/*
 * Abstract base for arcade setting assets: each has a key and a localized display name, and each
 * subclass returns its value as an object through GetValue.
 */
using UnityEngine;
using UnityEngine.Localization;

public abstract class ArcadeGamemodeSettingsData : ScriptableObject
{
    [SerializeField]
    private string settingKey = null;

    [SerializeField]
    private LocalizedString settingDisplayName = null;

    public abstract object GetValue();

    protected virtual void OnValidate()
    {
        // Editor validation lowercases the key with the invariant culture, so lookups must use
        // lowercase keys such as "timeofday".
        settingKey = settingKey.ToLowerInvariant();
    }

    public string GetSettingKey()
    {
        return settingKey;
    }
    public string GetDisplayName()
    {
        return settingDisplayName.GetLocalizedString();
    }
}
