/*
 * Lobby player's readiness, download progress and error or refusal flags as a network message;
 * Deserialize reads the four fields in exactly the order and types Serialize writes them, so the
 * two must change together.
 */
using UnityEngine;
using HawkNetworking;

public class ArcadeLobbyPlayer : IHawkMessage
{
    public bool bReadyToPlay = false;
    public sbyte downloadPercentage = 0;
    public bool bError = false;
    public bool bDownloadRefused = false;

    public void Deserialize(HawkNetReader reader)
    {
        bReadyToPlay = reader.ReadBoolean();
        downloadPercentage = reader.ReadSByte();
        bError = reader.ReadBoolean();
        bDownloadRefused = reader.ReadBoolean();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(bReadyToPlay);
        writer.Write(downloadPercentage);
        writer.Write(bError);
        writer.Write(bDownloadRefused);
    }
}
