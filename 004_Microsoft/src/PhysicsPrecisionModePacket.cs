/*
 * Network message that carries one physics precision mode as a single byte, so the mode's values
 * must fit in 0 to 255.
 */
using HawkNetworking;
using UnityEngine;

public struct PhysicsPrecisionModePacket : IHawkMessage
{
    public PhysicsPrecisionMode physicsPrecision;

    public void Deserialize(HawkNetReader reader)
    {
        physicsPrecision = (PhysicsPrecisionMode)reader.ReadByte();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((byte)physicsPrecision);
    }
}
