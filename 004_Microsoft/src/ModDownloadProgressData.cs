using HawkNetworking;

/// <summary>
/// Network message carrying one player's mod download state. Deserialize must read the fields in
/// the same order Serialize writes them: progress, error flag, mod id, ref count, refusal flag.
/// </summary>
public struct ModDownloadProgressData : IHawkMessage
{
    public float progress;
    public bool bError;
    public string modid;
    public int refCount;
    public bool bRefusedDownload;

    public void Deserialize(HawkNetReader reader)
    {
        progress = reader.ReadSingle();
        bError = reader.ReadBoolean();
        modid = reader.ReadString();
        refCount = reader.ReadInt32();
        bRefusedDownload = reader.ReadBoolean();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(progress);
        writer.Write(bError);
        writer.Write(modid);
        writer.Write(refCount);
        writer.Write(bRefusedDownload);
    }
}
