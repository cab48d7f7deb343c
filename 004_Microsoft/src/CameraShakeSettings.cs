/*
 * Network message holding three shake values. Serialize writes duration, pow and buildUpTime as
 * floats, and Deserialize must read them back in that same order.
 */
using HawkNetworking;
using UnityEngine;

[System.Serializable]
public struct CameraShakeSettings : IHawkMessage
{
    public float duration;
    public float pow;
    public float buildUpTime;

    public void Deserialize(HawkNetReader reader)
    {
        duration = reader.ReadSingle();
        pow = reader.ReadSingle();
        buildUpTime = reader.ReadSingle();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(duration);
        writer.Write(pow);
        writer.Write(buildUpTime);
    }
}
