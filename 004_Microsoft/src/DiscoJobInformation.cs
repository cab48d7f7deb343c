using HawkNetworking;

/// <summary>
/// The dance's progress sent to the players: beats danced, beats hit and money earnt.
/// </summary>
public class DiscoJobInformation : IHawkMessage
{
    public int beats;
    public int hits;
    public int earnt;

    public void Deserialize(HawkNetReader reader)
    {
        beats = reader.ReadInt32();
        hits = reader.ReadInt32();
        earnt = reader.ReadInt32();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(beats);
        writer.Write(hits);
        writer.Write(earnt);
    }
}
