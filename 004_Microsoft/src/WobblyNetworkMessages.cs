/// <summary>
/// Byte ids for network messages that run from 101 to 110; Messageid_End equals the last id,
/// WORLD_TRANSFORM_SYNC_SERVER_DATA, so it is an inclusive upper bound, and an id added above 110
/// falls outside it unless Messageid_End is raised as well.
/// </summary>
public static class WobblyNetworkMessages
{
    public const byte WORLD_TRANSFORM_SYNC = 101;

    public const byte WORLD_TRANSFORM_SYNC_INIT = 102;

    public const byte AUTHENTICATION_FAILED = 103;

    public const byte SERVERTYPEGANE_CHANGED = 104;

    public const byte LOCAL_PLAYER_JOIN_REQUEST = 105;

    public const byte LOCAL_PLAYER_JOIN_CONNECTED = 106;

    public const byte LOCAL_PLAYER_DROPOUT_REQUEST = 107;

    public const byte HEDGE_INTERACT = 108;

    public const byte PHYSICS_PRECISION_MODE_CHANGED = 109;

    public const byte WORLD_TRANSFORM_SYNC_SERVER_DATA = 110;

    public const byte Messageid_End = 110;
}
