/*
 * Network message with a banner text and timer values, written as the string, a one-byte count,
 * then each value.
 */
using System.Collections.Generic;
using ModWobblyLife.Network;

public class WobbleRunWinnerStageData : IModNetworkMessage
{
    public string bannerText;
    public List<ulong> timers = new List<ulong>();

    public void Deserialize(ModNetworkReader reader)
    {
        this.bannerText = reader.ReadString();
        byte total = reader.ReadByte();

        // Cleared so a reused instance holds only the received values.
        this.timers.Clear();

        for (int i = 0; i < total; i++)
        {
            timers.Add(reader.ReadUInt64());
        }
    }

    public void Serialize(ModNetworkWriter writer)
    {
        writer.Write(this.bannerText);
        // The byte count limits the list to 255; 300 timers would be written as 44.
        byte total = (byte)timers.Count;
        writer.Write(total);

        for (int i = 0; i < total; i++)
        {
            writer.Write(timers[i]);
        }
    }
}
