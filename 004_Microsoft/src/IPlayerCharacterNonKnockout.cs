/// <summary>
/// Marker: colliding with this never knocks a player character out.
/// </summary>
public interface IPlayerCharacterNonKnockout
{
}
