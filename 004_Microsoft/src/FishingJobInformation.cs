/*
 * Network message for the fishing job holding the caught fish IDs, whether fishing is done and how
 * many fish were sold.
 */
using HawkNetworking;
using System.Collections.Generic;

public class FishingJobInformation : IHawkMessage
{
    public List<uint> caughtFishes = new List<uint>();
    public bool bFishingDone = false;
    public int fishSoldCount = 0;

    public void Deserialize(HawkNetReader reader)
    {
        // The read order matches Serialize: a one-byte count and 32-bit IDs, a boolean, then the
        // sold count as one byte (0–255).
        int caughtFishesCount = reader.ReadByte();
        caughtFishes.Clear();
        caughtFishes.Capacity = caughtFishesCount;
        for (int i = 0; i < caughtFishesCount; i++)
        {
            caughtFishes.Add(reader.ReadUInt32());
        }

        bFishingDone = reader.ReadBoolean();
        fishSoldCount = reader.ReadByte();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((byte)caughtFishes.Count);
        for (int i = 0; i < caughtFishes.Count; i++)
        {
            writer.Write(caughtFishes[i]);
        }

        writer.Write(bFishingDone);

        writer.Write((byte)fishSoldCount);
    }
}
