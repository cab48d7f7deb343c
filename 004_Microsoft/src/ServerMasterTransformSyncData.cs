using HawkNetworking;

/// <summary>
/// What the server tells clients once a second about its transform sync: its frame rate, from
/// which clients work out how many fixed updates they miss.
/// </summary>
public class ServerMasterTransformSyncData : IHawkMessage
{
    public byte serverFPS;

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(serverFPS);
    }

    public void Deserialize(HawkNetReader reader)
    {
        serverFPS = reader.ReadByte();
    }
}
