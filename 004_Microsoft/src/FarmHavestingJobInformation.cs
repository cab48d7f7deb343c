using HawkNetworking;
using System.Collections.Generic;

/// <summary>
/// Network message for the harvest job holding the crop IDs still to harvest, the harvested crop
/// object IDs and the money earned. Serialize and Deserialize must keep the same field order and
/// widths.
/// </summary>
public class FarmHavestingJobInformation : IHawkMessage
{
    public List<uint> cropsLeftToHarvest = new List<uint>();
    public List<uint> harvestedCropBehaviours = new List<uint>();
    public int money = 0;

    public void Deserialize(HawkNetReader reader)
    {
        cropsLeftToHarvest.Clear();
        // Each list is read as a one-byte count followed by that many 32-bit IDs; capacity is set
        // to the count before filling.
        int cropsLeftToHarvestCount = (int)reader.ReadByte();
        cropsLeftToHarvest.Capacity = cropsLeftToHarvestCount;
        for (int i = 0; i < cropsLeftToHarvestCount; i++)
        {
            uint cropLeftToHarvestID = reader.ReadUInt32();
            cropsLeftToHarvest.Add(cropLeftToHarvestID);
        }

        harvestedCropBehaviours.Clear();
        int harvestedCropBehavioursCount = (int)reader.ReadByte();
        harvestedCropBehaviours.Capacity = harvestedCropBehavioursCount;
        for (int i = 0; i < harvestedCropBehavioursCount; i++)
        {
            uint cropNetworkID = reader.ReadUInt32();
            harvestedCropBehaviours.Add(cropNetworkID);
        }

        money = (int)reader.ReadUInt16();
    }

    public void Serialize(HawkNetWriter writer)
    {
        // Counts are cast to a byte, so only lists of 0–255 entries keep their length through the
        // round trip.
        writer.Write((byte)cropsLeftToHarvest.Count);
        for (int i = 0; i < cropsLeftToHarvest.Count; i++)
        {
            writer.Write(cropsLeftToHarvest[i]);
        }

        writer.Write((byte)harvestedCropBehaviours.Count);
        for (int i = 0; i < harvestedCropBehaviours.Count; i++)
        {
            writer.Write(harvestedCropBehaviours[i]);
        }

        // Money is written as a 16-bit unsigned value, range 0–65535.
        writer.Write((ushort)money);
    }
}
