/// <summary>
/// Holiday themes, where None is 0 and the default value, then Normal and Christmas.
/// </summary>
public enum WobblyHoliday
{
    None,
    Normal,
    Christmas
}
