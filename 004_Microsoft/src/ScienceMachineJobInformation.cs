/*
 * Carries a delivered count over the network, written and read as a 16-bit integer.
 */
using HawkNetworking;

public class ScienceMachineJobInformation : IHawkMessage
{
    public int deliveredCount;

    public void Deserialize(HawkNetReader reader)
    {
        deliveredCount = reader.ReadInt16();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((short)deliveredCount);
    }
}
