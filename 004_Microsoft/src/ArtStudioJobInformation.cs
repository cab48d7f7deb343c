/*
 * Job message holding the easel canvas mode, sent as one byte; Serialize and Deserialize must keep
 * this same single-byte layout.
 */
using HawkNetworking;

public class ArtStudioJobInformation : IHawkMessage
{
    public ArtStudioLargeEaselCanvas.LargeEaselCanvasMode canvasMode;

    public void Deserialize(HawkNetReader reader)
    {
        this.canvasMode = (ArtStudioLargeEaselCanvas.LargeEaselCanvasMode)reader.ReadByte();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((byte)this.canvasMode);
    }
}
