/// <summary>
/// UI selection states, where Normal is 0 and so the default value.
/// </summary>
public enum UISelectionState
{
    Normal,
    Highlighted,
    Pressed,
    Selected,
    Disabled
}
