/*
 * Keeps per-lobby overrides for arcade gamemode settings and answers setting lookups against them.
 * The overrides live in one dictionary. ApplyModifiedSettings replaces it, GetModifiedSettings
 * copies it out, and SetMode empties it when a different mode is chosen. Every lookup that falls
 * back to defaults walks the same chain: the lobby's active mode info, its scene data, that
 * scene's settings collection, then the entry for the key. It gives up with false or null at the
 * first missing link. GetSetting checks the overrides first, while GetDefaultSetting,
 * GetDefaultSettingData and both GetSettingDefault overloads read only the scene defaults.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[UnitySingleton(UnitySingletonAttribute.Type.Lobby, Dontfirstruntrigger = true)]
public class ArcadeGamemodeSettingsManager : UnitySingleton<ArcadeGamemodeSettingsManager>
{
    /// <summary>
    /// Override values keyed by setting key; they are stored as object, so each reader's cast to T
    /// must match the stored type.
    /// </summary>
    Dictionary<string, object> modifiedSettings = new Dictionary<string, object>();
    ArcadeOfficalModeData currentMode;

    public void ClearModifiedSettings()
    {
        modifiedSettings.Clear();
    }

    /// <summary>
    /// Replaces rather than merges: entries from an earlier call that are absent from settings are
    /// dropped. The keys come from another dictionary, so Add cannot meet a duplicate, but a null
    /// argument throws when it is enumerated.
    /// </summary>
    public void ApplyModifiedSettings(Dictionary<string, object> settings)
    {
        modifiedSettings.Clear();

        foreach(KeyValuePair<string, object> i in settings)
        {
            modifiedSettings.Add(i.Key, i.Value);
        }
    }

    /// <summary>
    /// Fills the caller's dictionary instead of handing out the internal one, so callers cannot
    /// change the overrides through it; anything already in settings is discarded.
    /// </summary>
    public void GetModifiedSettings(Dictionary<string, object> settings)
    {
        settings.Clear();

        foreach (KeyValuePair<string, object> i in modifiedSettings)
        {
            settings.Add(i.Key, i.Value);
        }
    }

    /// <summary>
    /// The cast to T throws InvalidCastException if the stored value has another type; on every
    /// path that returns false, value stays default(T).
    /// </summary>
    public bool GetDefaultSetting<T>(string settingKey, out T value)
    {
        value = default(T);

        var modeInfo = UnitySingleton<ArcadeInstance>.Instance.GetLobbyInstance().GetActiveModeInfo();
        if(modeInfo != null)
        {
            var sceneData = modeInfo.sceneData;
            if (sceneData != null)
            {
                var settings = sceneData.GetSettings();
                if (settings)
                {
                    var setting = settings.GetSetting(settingKey);
                    if (setting)
                    {
                        value = (T)setting.GetValue();
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// An override wins over the scene default: if key "x" was applied with value 3, this returns 3
    /// without touching the lobby. Only a key missing from the overrides falls through to the scene
    /// settings.
    /// </summary>
    public bool GetSetting<T>(string settingKey, out T value)
    {
        value = default(T);

        if(modifiedSettings.TryGetValue(settingKey, out object setting))
        {
            value = (T)setting;
            return true;
        }

        var modeInfo = UnitySingleton<ArcadeInstance>.Instance.GetLobbyInstance().GetActiveModeInfo();
        if (modeInfo != null)
        {
            var sceneData = modeInfo.sceneData;
            if (sceneData != null)
            {
                var settings = sceneData.GetSettings();
                if (settings)
                {
                    var curSetting = settings.GetSetting(settingKey);
                    if (curSetting)
                    {
                        value = (T)curSetting.GetValue();
                        return true;
                    }
                }
            }
        }

        return false;
    }

    public ArcadeGamemodeSettingsData GetDefaultSettingData(string settingKey)
    {
        var modeInfo = UnitySingleton<ArcadeInstance>.Instance.GetLobbyInstance().GetActiveModeInfo();
        if (modeInfo != null)
        {
            var sceneData = modeInfo.sceneData;
            if (sceneData != null)
            {
                var settings = sceneData.GetSettings();
                if (settings)
                {
                    var setting = settings.GetSetting(settingKey);
                    if (setting)
                    {
                        return setting;
                    }
                }
            }
        }

        return null;
    }

    public bool GetSettingDefault<T>(string settingKey, out T value)
    {
        return GetSettingDefault<T>(settingKey, out value, out _);
    }

    public bool GetSettingDefault<T>(string settingKey, out T value, out ArcadeGamemodeSettingsData settingsData)
    {
        value = default(T);
        settingsData = null;

        var modeInfo = UnitySingleton<ArcadeInstance>.Instance.GetLobbyInstance().GetActiveModeInfo();
        if (modeInfo != null)
        {
            var sceneData = modeInfo.sceneData;
            if (sceneData != null)
            {
                var settings = sceneData.GetSettings();
                if (settings)
                {
                    var setting = settings.GetSetting(settingKey);
                    if (setting)
                    {
                        settingsData = setting;
                        value = (T)setting.GetValue();
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Overrides survive when the same mode is set again and are cleared only when the reference
    /// changes, including a change to or from null.
    /// </summary>
    public void SetMode(ArcadeOfficalModeData mode)
    {
        if(currentMode != mode)
        {
            ClearModifiedSettings();
        }

        currentMode = mode;
    }

    public ArcadeOfficalModeData GetMode()
    {
        return currentMode;
    }
}
