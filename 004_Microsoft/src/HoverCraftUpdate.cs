/*
 * Network message carrying one hover craft speed input, written and read with the compressed input
 * encoding.
 */
using HawkNetworking;
using UnityEngine;

public class HoverCraftUpdate : IHawkMessage
{
    public float vehicleSpeedInput;

    public void Deserialize(HawkNetReader reader)
    {
        vehicleSpeedInput = reader.ReadCompressedSingleInput();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(vehicleSpeedInput);
    }
}
