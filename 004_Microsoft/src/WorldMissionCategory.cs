/// <summary>
/// World mission categories, where None is 0 and so the default value.
/// </summary>
public enum WorldMissionCategory
{
    None,
    BigTask,
    SmallTask,
    OtherStuff
}
