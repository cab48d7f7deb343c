/// <summary>
/// The two split-screen layouts, where Horizontal is 0 and the default value.
/// </summary>
public enum SplitscreenMode
{
    Horizontal,
    Vertical
}
