/// <summary>
/// The kinds of precipitation, where None is 0 and the default value.
/// </summary>
public enum WeatherRainingType
{
    None,
    Rain,
    Snow
}
