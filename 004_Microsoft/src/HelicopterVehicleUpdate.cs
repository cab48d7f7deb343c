/*
 * Network message that carries one acceleration input, written and read in compressed form in the
 * same field order.
 */
using UnityEngine;
using HawkNetworking;

internal struct HelicopterVehicleUpdate : IHawkMessage
{
    public float accelerationInput;

    public void Deserialize(HawkNetReader reader)
    {
        accelerationInput = reader.ReadCompressedSingleInput();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(accelerationInput);
    }
}
