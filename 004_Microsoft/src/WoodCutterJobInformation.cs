/*
 * Network message carrying tree network ids, encoded as a one-byte count followed by each id as a
 * 32-bit value.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

public class WoodCutterJobInformation : IHawkMessage
{
    public List<uint> treeNetworkids = new List<uint>();

    public void Deserialize(HawkNetReader reader)
    {
        byte count = reader.ReadByte();
        treeNetworkids.Clear();

        for (int i = 0; i < count; i++)
        {
            treeNetworkids.Add(reader.ReadUInt32());
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        // The count is cast to a byte, so lists over 255 ids wrap.
        writer.Write((byte)treeNetworkids.Count);

        for (int i = 0; i < treeNetworkids.Count; i++)
        {
            writer.Write(treeNetworkids[i]);
        }
    }
}
