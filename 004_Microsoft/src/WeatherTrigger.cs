/*
 * Marks a weather-layer region with the raining type to use there and an optional icon;
 * WeatherSystem reads the type when placing lightning strikes.
 */
using UnityEngine;
using PELLANOR.DWP2.WaterData;
using HawkNetworking;

[DisallowMultipleComponent]
public class WeatherTrigger : MonoBehaviour
{
    [SerializeField] private WeatherRainingType weatherRainingType = WeatherRainingType.Rain;
    [SerializeField] private Sprite weatherIconOverride;

    public WeatherRainingType GetWeatherRainingType()
    {
        return weatherRainingType;
    }

    public Sprite GetWeatherIconOverride()
    {
        return weatherIconOverride;
    }
}
