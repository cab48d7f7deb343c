/// <summary>
/// The reasons a player is kicked, where Kicked is 0 and the default value.
/// </summary>
public enum WobblyNetworkKick
{
    Kicked,
    NotJoinable
}
