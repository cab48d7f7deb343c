/*
 * Stores an arcade mode's setting assets and looks them up by key through a dictionary built on
 * the first GetSetting call. The dictionary is built only while it is null, so later changes to
 * the serialized array are not seen by lookups.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds all of the settings for a arcade mode
/// </summary>
[CreateAssetMenu(fileName = "ArcadeGamemodeSettings", menuName = "ScriptableObjects/Arcade/Gamemode/ArcadeGamemodeSettings", order = 1)]
public class ArcadeGamemodeSettings : ScriptableObject
{
    [SerializeField]
    private ArcadeGamemodeSettingsData[]? settings = null;

    private Dictionary<string, ArcadeGamemodeSettingsData>? settingsDic = null;


    public ArcadeGamemodeSettingsData? GetSetting(string settingKey)
    {
        if (settingsDic == null)
        {
            //create the dictonary
            settingsDic = new Dictionary<string, ArcadeGamemodeSettingsData>(settings!.Length);
            foreach (ArcadeGamemodeSettingsData x in settings)
            {
                // Null or destroyed entries are skipped through Unity's object-to-bool check.
                if (x)
                {
                    // Keys come from each asset's GetSettingKey, and Dictionary.Add throws when
                    // two assets share a key.
                    settingsDic!.Add(x.GetSettingKey(), x);
                }
            }
        }

        if (settingsDic != null)
        {
            // A key that is not present returns null rather than throwing.
            settingsDic!.TryGetValue(settingKey, out ArcadeGamemodeSettingsData? arcadeGamemodeSettingsData);
            return arcadeGamemodeSettingsData;
        }

        return null;
    }

    public ArcadeGamemodeSettingsData[]? GetSettings()
    {
        return settings;
    }
}
