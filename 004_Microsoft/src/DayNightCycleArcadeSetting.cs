/*
 * On the server after network setup, reads the time-of-day arcade setting and applies the matching
 * preset to the DayNightCycle on the same object. Presets are matched by comparing localized text,
 * so the setting's value and a preset key must resolve to the same string in the current locale.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;

[System.Serializable]
public class DayNightCycleArcadeSettingData
{
    public LocalizedString key = null;

    [DayNightCycleTimeAttribute]
    public float timeOfDay = 0.0f;
}


/// <summary>
/// Changes the time of day when the server spawn sets the game mode.
/// </summary>
[RequireComponent(typeof(DayNightCycle))]
public class DayNightCycleArcadeSetting : HawkNetworkSubBehaviour
{
    [SerializeField]
    private string settingKey = "timeofday";

    [SerializeField]
    private DayNightCycleArcadeSettingData[] datas = null;

    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        if (networkObject.IsServer())
        {
            // Nothing changes when the manager has no value for the key or no preset matches; the
            // first matching preset wins.
            if (UnitySingleton<ArcadeGamemodeSettingsManager>.Instance.GetSetting(settingKey, out LocalizedString localizedString))
            {
                foreach (DayNightCycleArcadeSettingData data in datas)
                {
                    if (data.key.GetLocalizedString() == localizedString.GetLocalizedString())
                    {
                        GetComponent<DayNightCycle>().SetTimeOfDay(data.timeOfDay);
                        return;
                    }
                }
            }
        }
    }
}
