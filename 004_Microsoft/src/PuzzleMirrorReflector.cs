/*
 * Plays a looping emitter sound at this position, plus a start one-shot, after Reflect(true), and
 * stops the loop on Reflect(false) or destruction. Instances are created and released through
 * WobblySoundRoomManager with this component's room data.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
public class PuzzleMirrorReflector : MonoBehaviour
{
    [SerializeField]
    private string reflectSound = "event:/Objects/Temple/Objects_LightPuzzle_Emitter";

    [SerializeField]
    private string oneShotSound = "event:/Objects/Temple/Objects_LightPuzzle_LightStart";
    
    [SerializeField]
    private SoundRoomData soundRoomData;

    bool bIsReflecting;
    EventInstance eventInstance;

    private void OnDestroy()
    {
        if (eventInstance.isValid())
        {
            eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoomData, eventInstance);
        }
    }

    public void Reflect(bool bIsReflecting)
    {
        // Calls made outside play mode are ignored, so no audio is created in the editor.
        if(!Application.isPlaying)
        {
            return;
        }

        // A repeated call with the current state does nothing, so the loop never starts twice.
        if(this.bIsReflecting == bIsReflecting)
        {
            return;
        }

        this.bIsReflecting = bIsReflecting;

        if(bIsReflecting)
        {
            eventInstance = WobblySoundRoomManager.CreateInstance(soundRoomData, reflectSound, 1.0f);

            if (eventInstance.isValid())
            {
                eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
                eventInstance.start();
            }

            WobblySoundRoomManager.PlayOneShot(soundRoomData, oneShotSound, transform.position);
        }
        else
        {
            if (eventInstance.isValid())
            {
                // Fades out here, unlike the immediate stop in OnDestroy. The cleared handle lets
                // the next Reflect(true) create a new instance.
                eventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                WobblySoundRoomManager.ReleaseInstance(soundRoomData, eventInstance);
                eventInstance.clearHandle();
            }
        }
    }
}
