/*
 * Carries a plane's visual state (speed, two flap angles, and the accelerate and grounded flags)
 * as a network message. Deserialize reads the fields in exactly the order Serialize writes them,
 * so reordering or adding a field must change both methods together.
 */
using HawkNetworking;
using UnityEngine;

public struct PlaneVisualsUpdate : IHawkMessage
{
    public float currentSpeed;
    public float flapsUpDownAngle;
    public float flapsLeftRightAngle;
    public bool bAccelerate;
    public bool bIsGrounded;

    public void Deserialize(HawkNetReader reader)
    {
        currentSpeed = reader.ReadSingle();
        flapsUpDownAngle = reader.ReadCompressedAngle();
        flapsLeftRightAngle = reader.ReadCompressedAngle();
        bAccelerate = reader.ReadBoolean();
        bIsGrounded = reader.ReadBoolean();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(currentSpeed);
        writer.WriteCompressedAngle(flapsUpDownAngle);
        writer.WriteCompressedAngle(flapsLeftRightAngle);
        writer.Write(bAccelerate);
        writer.Write(bIsGrounded);
    }
}
