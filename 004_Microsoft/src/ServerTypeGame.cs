/// <summary>
/// Game types stored as a byte, where None is 0 and so the default value, and GreatEmptyness is 4.
/// </summary>
public enum ServerTypeGame : byte
{
    None,
    WobblyIsland,
    ArcadeLobby,
    Gamemode,
    GreatEmptyness
}
