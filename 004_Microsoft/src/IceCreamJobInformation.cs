/*
 * Carries the ice cream job's delivery count as a single byte in its network message.
 */
using HawkNetworking;

public class IceCreamJobInformation : IHawkMessage
{
    public byte deliveried;

    public void Deserialize(HawkNetReader reader)
    {
        deliveried = reader.ReadByte();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(deliveried);
    }
}
