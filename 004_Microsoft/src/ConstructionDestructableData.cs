/*
 * Network message carrying a list of object ids, written as a one-byte count followed by that many
 * 32-bit ids.
 */
using HawkNetworking;
using System.Collections.Generic;

public class ConstructionDestructableData : IHawkMessage
{
    public List<uint> spawnedObjectIds = new List<uint>();

    public void Deserialize(HawkNetReader reader)
    {
        var count = reader.ReadByte();
        // Cleared first so a reused message holds only the ids just read.
        spawnedObjectIds.Clear();
        for (int i = 0; i < count; i++)
        {
            spawnedObjectIds.Add(reader.ReadUInt32());
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        // The count is cast to byte, so only count modulo 256 ids are written; 300 ids would send
        // 44.
        byte count = (byte)spawnedObjectIds.Count;
        writer.Write(count);
        for (int i = 0; i < count; i++)
        {
            writer.Write(spawnedObjectIds[i]);
        }
    }
}
