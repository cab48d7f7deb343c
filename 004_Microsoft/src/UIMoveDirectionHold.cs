/// <summary>
/// The held UI move axis, where None is 0 and the default value.
/// </summary>
public enum UIMoveDirectionHold
{
    None,
    Vertical,
    Horizontal
}
