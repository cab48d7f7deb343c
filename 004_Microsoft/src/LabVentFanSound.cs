/*
 * Plays the large fan sound from animation events. One event starts an FMOD instance at the
 * object's position if none is active, and another triggers its cue and releases it so the event
 * can finish by itself. Destroying the object stops any active instance immediately.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
public class LabVentFanSound : MonoBehaviour
{
    [SerializeField, EventRef] private string sound = "event:/Objects/MountainBase/ScienceLab/Objects_ScienceLab_LargeFan";
    private EventInstance fanSoundInstance;

    private void AnimationEvent_StartSound()
    {
        if (fanSoundInstance.isValid() == false)
        {
            fanSoundInstance = RuntimeManager.CreateInstance(sound);
            // The position is set once at start, so moving the object later does not move the
            // sound.
            fanSoundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
            fanSoundInstance.start();
        }
    }

    private void AnimationEvent_TriggerCueAndReleaseSound()
    {
        if (fanSoundInstance.isValid())
        {
            fanSoundInstance.triggerCue();
            fanSoundInstance.release();
            // clearHandle makes isValid false, so the next start event creates a new instance.
            fanSoundInstance.clearHandle();
        }
    }

    private void OnDestroy()
    {
        if (fanSoundInstance.isValid())
        {
            fanSoundInstance.stop(STOP_MODE.IMMEDIATE);
            fanSoundInstance.release();
        }
    }
}
