/*
 * Network message for one local player: its local id, controller id and display name.
 */
using HawkNetworking;

internal struct LocalPlayerMessage : IHawkMessage
{
    public int localPlayerid;

    public uint playerControllerid;

    public string displayName;

    public void Deserialize(HawkNetReader reader)
    {
        // Reads must follow the write order in Serialize exactly: Int32, then UInt32, then string.
        this.localPlayerid = reader.ReadInt32();
        this.playerControllerid = reader.ReadUInt32();
        this.displayName = reader.ReadString();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(this.localPlayerid);
        writer.Write(this.playerControllerid);
        writer.Write(this.displayName);
    }
}
