using HawkNetworking;
using UnityEngine;

/// <summary>
/// One transform of a TransformsSyncMessage: four flag bits (what is synced, and whether it is the
/// object's own transform), then the synced values. A child's position is compressed as a local
/// child position; the rotation uses the parent message's compression, so the parent must be set
/// before Deserialize (TransformsSyncMessage does it in PreDeserialize).
/// </summary>
public struct TransformMessage : IHawkMessage
{
    public bool bSyncPosition;
    public bool bSyncRotation;
    public bool bSyncScale;
    public bool bIsParent;

    public Vector3 position;
    public Quaternion rotation;
    public Vector3 scale;

    public TransformsSyncMessage parent;

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(bSyncPosition);
        writer.Write(bSyncRotation);
        writer.Write(bSyncScale);
        writer.Write(bIsParent);

        if (bSyncPosition)
        {
            writer.WriteCompressedPosition(position, !bIsParent);
        }

        if (bSyncRotation)
        {
            writer.WriteCompressedQuaternion(rotation, parent != null ? parent.rotationCompression : default);
        }

        if (bSyncScale)
        {
            writer.Write(scale);
        }
    }

    public void Deserialize(HawkNetReader reader)
    {
        bSyncPosition = reader.ReadBoolean();
        bSyncRotation = reader.ReadBoolean();
        bSyncScale = reader.ReadBoolean();
        bIsParent = reader.ReadBoolean();

        if (bSyncPosition)
        {
            position = reader.ReadCompressedPosition(!bIsParent);
        }

        if (bSyncRotation)
        {
            rotation = reader.ReadCompressedQuaternion(parent != null ? parent.rotationCompression : default);
        }

        if (bSyncScale)
        {
            scale = reader.ReadVector3();
        }
    }
}
