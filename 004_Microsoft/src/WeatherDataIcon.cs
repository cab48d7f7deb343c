/*
 * Maps a raining type to the sprite that shows it as an icon.
 */
using UnityEngine;

[System.Serializable]
public class WeatherDataIcon
{
    public WeatherRainingType rainType;
    public Sprite weatherIcon;
}
