using HawkNetworking;
using JetBrains.Annotations;
using UnityEngine;

/// <summary>
/// Handles data used by a hot air balloon
/// </summary>
internal struct PlayerHotAirBalloonInput : IHawkMessage
{
    public float cameraYAxis;

	public void Deserialize(HawkNetReader reader)
	{
        // Only a compressed angle is sent, so the value must be a yaw angle and comes back at
        // reduced precision.
        cameraYAxis = reader.ReadCompressedAngle();
	}

	public void Serialize(HawkNetWriter writer)
	{
        writer.WriteCompressedAngle(cameraYAxis);
    }
}
