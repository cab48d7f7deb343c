/*
 * Plays an FMOD sliding sound while this object moves, checked once per physics step by comparing
 * the position with the one stored on the previous step. The event is created when movement
 * starts, gets its Speed parameter updated while movement continues, and ends once movement stops.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

/// <summary>
/// Script for sliding door fmod sounds
/// </summary>
[DisallowMultipleComponent]
public class SlidingDoorSound : MonoBehaviour
{
    [SerializeField, EventRef]
    private string slidingDoorSound = "event:/Objects/Farm/Objects_BarnDoor";

    [SerializeField]
    private bool bTriggerCue = true;

    private FMOD.Studio.EventInstance slidingDoorEvent;
    private Vector3 previousPosition;

    private void Awake()
    {
        this.previousPosition = transform.position;
    }

    private void OnDestroy()
    {
        if (slidingDoorEvent.isValid())
        {
            slidingDoorEvent.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            slidingDoorEvent.release();
        }
    }

    private void FixedUpdate()
    {
        Vector3 position = transform.position;
        float sqrMagnitude = (position - previousPosition).sqrMagnitude;

        // The threshold is compared squared to avoid a square root. It is 0.015 units per fixed
        // step, about 0.75 units per second at a 0.02 s step.
        if (sqrMagnitude >= 0.015f * 0.015f)
        {
            if (!slidingDoorEvent.isValid())
            {
                slidingDoorEvent = RuntimeManager.CreateInstance(slidingDoorSound);
                RuntimeManager.AttachInstanceToGameObject(slidingDoorEvent, transform, null);
                slidingDoorEvent.start();
            }

            // The parameter receives the squared distance moved per step, not a speed. A step of
            // 0.1 units sends 0.01.
            slidingDoorEvent.setParameterByName("Speed", sqrMagnitude);
        }
        else
        {
            if (slidingDoorEvent.isValid())
            {
                // With bTriggerCue set, the event plays past its cue to its ending. Otherwise it
                // is stopped with a fade-out.
                if (bTriggerCue)
                {
                    slidingDoorEvent.triggerCue();
                }
                else
                {
                    slidingDoorEvent.stop(STOP_MODE.ALLOWFADEOUT);
                }
                slidingDoorEvent.release();
                // Clearing the handle makes the next movement create a new instance.
                slidingDoorEvent.clearHandle();
            }
        }

        this.previousPosition = position;
    }
}
