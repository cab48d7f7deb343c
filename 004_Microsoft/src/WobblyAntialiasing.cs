/// <summary>
/// Antialiasing modes, where None is 0 and the default value, followed by four techniques.
/// </summary>
public enum WobblyAntialiasing
{
    None,
    FastApproximateAntialiasing,
    SubpixelMorphologicalAntialiasing,
    TemporalAntialiasing,
    CinematicTemporalAntialiasing
}
