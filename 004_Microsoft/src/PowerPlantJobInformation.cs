/*
 * Sends and receives a delivered-prop count as one byte, so only values 0 to 255 round-trip
 * unchanged.
 */
using HawkNetworking;

public class PowerPlantJobInformation : IHawkMessage
{
    public int propDeliveredCount = 0;

    public void Deserialize(HawkNetReader reader)
    {
        propDeliveredCount = reader.ReadByte();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((byte)propDeliveredCount);
    }
}
