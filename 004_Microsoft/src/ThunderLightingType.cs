/// <summary>
/// The lightning kinds, where Strike is 0 and so the default value.
/// </summary>
public enum ThunderLightingType
{
    Strike,
    Sky
}
