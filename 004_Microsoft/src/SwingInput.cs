using HawkNetworking;

/// <summary>
/// The rider's push on a swing: forward/back on the vertical axis.
/// </summary>
public struct SwingInput : IInput
{
    public float vertical;

    public void ResetInput()
    {
        vertical = 0.0f;
    }

    public void Deserialize(HawkNetReader reader)
    {
        vertical = reader.ReadCompressedSingleInput();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(vertical);
    }
}
