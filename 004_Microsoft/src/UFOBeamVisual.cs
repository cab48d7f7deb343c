/*
 * Network message carrying one local beam position, written and read with the same compressed
 * position encoding.
 */
using HawkNetworking;
using UnityEngine;

struct UFOBeamVisual : IHawkMessage
{
    public Vector3 beamIKLocal;

    public void Deserialize(HawkNetReader reader)
    {
        beamIKLocal = reader.ReadCompressedPosition();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedPosition(beamIKLocal);
    }
}
