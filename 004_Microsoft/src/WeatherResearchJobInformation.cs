/*
 * Network message for a weather research job, carrying the network IDs of its balloons and
 * research objects plus three byte-sized research counters. Serialize and Deserialize must keep
 * the same field order.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;
using FMODUnity;
using TMPro;

internal class WeatherResearchJobInformation : IHawkMessage
{
    public List<uint> balloonNetworkIds = new List<uint>();
    public List<uint> researchNetworkIds = new List<uint>();

    public byte successfulResearchCount;
    public byte researchOutOfCount;
    public byte failedResearchCount;

    public void Deserialize(HawkNetReader reader)
    {
        // The lists are cleared first so the same instance can be deserialized again without
        // keeping old IDs.
        balloonNetworkIds.Clear();
        researchNetworkIds.Clear();

        byte balloonCount = reader.ReadByte();

        for (int i = 0; i < balloonCount; i++)
        {
            balloonNetworkIds.Add(reader.ReadUInt32());
        }

        byte researchObjectsCount = reader.ReadByte();

        for (int i = 0; i < researchObjectsCount; i++)
        {
            researchNetworkIds.Add(reader.ReadUInt32());
        }

        successfulResearchCount = reader.ReadByte();
        researchOutOfCount = reader.ReadByte();
        failedResearchCount = reader.ReadByte();
    }

    public void Serialize(HawkNetWriter writer)
    {
        // Each list is written as a one-byte count followed by its IDs as uint32 values, and the
        // three counters come last, in the order Deserialize reads them.
        byte balloonCount = (byte)balloonNetworkIds.Count;
        writer.Write(balloonCount);

        for (int i = 0; i < balloonCount; i++)
        {
            writer.Write(balloonNetworkIds[i]);
        }

        byte researchObjectsCount = (byte)researchNetworkIds.Count;
        writer.Write(researchObjectsCount);

        for (int i = 0; i < researchObjectsCount; i++)
        {
            writer.Write(researchNetworkIds[i]);
        }

        writer.Write(successfulResearchCount);
        writer.Write(researchOutOfCount);
        writer.Write(failedResearchCount);
    }
}
