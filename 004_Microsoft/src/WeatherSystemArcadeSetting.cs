/*
 * On the server after network setup, reads the weather arcade setting and sets the WeatherSystem
 * on the same object to the matching preset's weather index. Matching compares the localized text
 * of the setting value with each preset key.
 */
using System;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;

[System.Serializable]
public class WeatherSystemArcadeSettingData
{
    public LocalizedString key = null;
    public int weatherIndex = 0;
}

public class WeatherSystemArcadeSetting : HawkNetworkSubBehaviour
{

    [SerializeField]
    private string settingKey = "weather";

    [SerializeField]
    private WeatherSystemArcadeSettingData[] datas = null;

    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        if (networkObject.IsServer())
        {
            if (UnitySingleton<ArcadeGamemodeSettingsManager>.Instance.GetSetting(settingKey, out LocalizedString localizedString))
            {
                foreach (WeatherSystemArcadeSettingData data in datas)
                {
                    // The first preset whose localized key equals the setting's text wins; with no
                    // match the weather is left unchanged.
                    if (data.key.GetLocalizedString() == localizedString.GetLocalizedString())
                    {
                        GetComponent<WeatherSystem>().ServerSetWeatherByIndex(data.weatherIndex, true);
                        return;
                    }
                }
            }
        }
    }
}
