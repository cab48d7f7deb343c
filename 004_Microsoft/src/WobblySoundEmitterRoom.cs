/*
 * Behaves as the base emitter, except that event instances are created and released through
 * WobblySoundRoomManager, which receives the configured sound room, the occlusion flag and the
 * fade time.
 */
using FMOD.Studio;
using UnityEngine;

public class WobblySoundEmitterRoom : WobblySoundEmitter
{
    [SerializeField] private SoundRoom soundRoom;

    [SerializeField] private bool bOcclusion;

    [SerializeField] private float fadeTime = 1f;

    protected override EventInstance CreateInstance(string path)
    {
        return WobblySoundRoomManager.CreateInstance(soundRoom, bOcclusion, path, fadeTime);
    }

    protected override void ReleaseInstance(EventInstance eventInstance)
    {
        WobblySoundRoomManager.ReleaseInstance(soundRoom, eventInstance);
    }
}
