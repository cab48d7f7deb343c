/*
 * Network message with the flames taken out and the total flame count, each sent as one byte, so
 * 0–255.
 */
using HawkNetworking;

public class FireFighterJobInformation : IHawkMessage
{
    public int takenOutFlames = 0;

    public int outOfFlames = 0;

    public void Deserialize(HawkNetReader reader)
    {
        takenOutFlames = (int)reader.ReadByte();
        outOfFlames = (int)reader.ReadByte();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((byte)takenOutFlames);
        writer.Write((byte)outOfFlames);
    }
}
