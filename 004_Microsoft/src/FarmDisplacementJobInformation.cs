using HawkNetworking;

/// <summary>
/// How far the job's ground has been worked (flattened percentage).
/// </summary>
public class FarmDisplacementJobInformation : IHawkMessage
{
    public float flattenedPercent;

    public void Deserialize(HawkNetReader reader)
    {
        flattenedPercent = reader.ReadSingle();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(flattenedPercent);
    }
}
