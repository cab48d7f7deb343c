/*
 * Carries a burger job's picked recipe indices over the network as a one-byte count followed by
 * one byte per index.
 */
using HawkNetworking;
using System.Collections.Generic;

public class BurgerJobInformation : IHawkMessage
{
    public List<uint> orderIndex = new List<uint>();

    public void Deserialize(HawkNetReader reader)
    {
        orderIndex.Clear();

        byte numOrderIdx = reader.ReadByte();
        for (int i = 0; i < numOrderIdx; i++)
        {
            orderIndex.Add(reader.ReadByte());
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((byte)orderIndex.Count);
        for (int i = 0; i < orderIndex.Count; i++)
        {
            // Each index is cast to a byte, so values above 255 wrap on the wire.
            writer.Write((byte)orderIndex[i]);
        }
    }
}
