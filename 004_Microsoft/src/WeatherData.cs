/*
 * Pairs a weather data asset with its selection weight, which is kept between 0 and 1.
 */
using UnityEngine;

[System.Serializable]
public class WeatherData
{
    public WeatherDataScriptableObject data;
    [Range(0, 1)]
    public float pickWeight = 0.5f;
}
