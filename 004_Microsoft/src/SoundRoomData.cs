/*
 * A serializable pairing of a sound room with a flag that turns occlusion on or off.
 */
using System;

[Serializable]
public struct SoundRoomData
{
    public SoundRoom soundRoom;

    public bool bOcclusion;
}
