/*
 * Network message carrying the train's speed input as one compressed value.
 */
using HawkNetworking;

internal struct TrainVehicleUpdate : IHawkMessage
{
    public float currentSpeedInput;

    public void Deserialize(HawkNetReader reader)
    {
        currentSpeedInput = reader.ReadCompressedSingleInput();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(currentSpeedInput);
    }
}
