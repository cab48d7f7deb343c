/// <summary>
/// Marker for UI that belongs to one player (not shared by all players).
/// </summary>
public interface IUIPlayerBased
{
}
