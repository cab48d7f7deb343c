/*
 * Drives the propeller hat's animator and looping FMOD sound, and reports whether the hat is in
 * its flying phase. IsInCopterState is true only between a MakeFly call and the next StartSound,
 * ReleaseSound or SetPropellaOn, each of which clears it.
 */
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class ClothingPropellaHatAnimation : MonoBehaviour
{
    [SerializeField, EventRef] private string sound = "event:/Objects/Objects_PropellerHat";

    private Animator animator;
    private bool bInCopterState = false;
    private FMOD.Studio.EventInstance eventInstance;

    private void Awake()
    {
        animator = GetComponentInChildren<Animator>();
        if(animator)
        {
            // The animator keeps its state when the object is disabled, so re-enabling does not
            // reset the propeller.
            animator.keepAnimatorStateOnDisable = true;
        }
    }

    private void OnDisable()
    {
        if(eventInstance.isValid())
        {
            eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            eventInstance.release();
        }
    }

    public void StartSound()
    {
        bInCopterState = false;
        // At most one instance plays; calls made while it is valid do not restart it.
        if(!eventInstance.isValid())
        {
            eventInstance = RuntimeManager.CreateInstance(sound);
            RuntimeManager.AttachInstanceToGameObject(eventInstance, transform);
            eventInstance.start();
        }
    }

    public void MakeFly()
    {
        bInCopterState = true;
    }

    public void ReleaseSound()
    {
        bInCopterState = false;
        if(eventInstance.isValid())
        {
            EventInstanceExtensions.triggerCue(eventInstance);
            eventInstance.release();
            // Clearing the handle makes isValid false, so the next StartSound creates a fresh
            // instance.
            eventInstance.clearHandle();
        }
    }

    public void SetPropellaOn(bool bOn)
    {
        bInCopterState = false;
        if(animator)
        {
            animator.SetBool("bOn", bOn);
        }
    }

    public bool IsInCopterState()
    {
        return bInCopterState;
    }
}
