using HawkNetworking;

/// <summary>
/// The rider's push up on a seesaw chair.
/// </summary>
public struct SeeSawInput : IInput
{
    public bool bPushup;

    public void ResetInput()
    {
        bPushup = false;
    }

    public void Deserialize(HawkNetReader reader)
    {
        bPushup = reader.ReadBoolean();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(bPushup);
    }
}
