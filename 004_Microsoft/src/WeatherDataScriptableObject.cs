/*
 * Plain data for one weather state, read as public fields: icons, title, transition time, fog end
 * distance and blend color, rain intensity, storm flag and thunder settings.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "WeatherData", menuName = "ScriptableObjects/Data/WeatherData", order = 1)]
public class WeatherDataScriptableObject : ScriptableObject
{
    public WeatherDataIcon[] weatherIcons;
    public string title = "Unknown";

    public float transitionTime = 1;

    //Fog
    public float fogEndDistance;
    public bool bUseBlendFogColor;
    public Color blendFogColor = Color.white;

    public WeatherIntensity rainState;
    public bool bIsStorm;

    public ThunderData thunderData;
}
