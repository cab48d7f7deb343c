/*
 * Placed on an Animator's GameObject, supplies the sound room that SoundEmitterAnimationState
 * plays its events through.
 */
using UnityEngine;
using UnityEngine.Serialization;

[DisallowMultipleComponent]
public class SoundEmitterAnimation_SoundRoomReference : MonoBehaviour
{
    [SerializeField] private SoundRoomData soundRoomData;

    public SoundRoomData GetSoundRoomData()
    {
        return soundRoomData;
    }
}
