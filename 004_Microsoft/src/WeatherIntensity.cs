/// <summary>
/// Weather intensity levels, from None as 0 through Light to Heavy.
/// </summary>
public enum WeatherIntensity
{
    None,
    Light,
    Heavy
}
