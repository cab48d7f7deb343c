/*
 * Sends a list of science packages as a one-byte count followed by each package's bytes.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;


public class ScienceWhiteboardQueue : IHawkMessage
{
    public List<SciencePackage> data = new List<SciencePackage>();
    public void Deserialize(HawkNetReader reader)
    {
        byte count = reader.ReadByte();
        data.Clear();
        for (int i = 0; i < count; i++)
        {
            data.Add(reader.ReadHawkMessage<SciencePackage>());
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        // The loop uses this byte-cast count, so the writer and reader agree on how many packages
        // follow.
        byte count = (byte)data.Count;
        writer.Write(count);
        for (int i = 0; i < count; i++)
        {
            writer.Write(data[i]);
        }
    }
}
