/*
 * Owns at most one FMOD event instance at a time. When collider triggers are enabled, the instance
 * starts as the first gameplay camera enters this trigger and ends as the last one leaves; Play
 * and Stop can also be called directly. Play creates the instance through the virtual
 * CreateInstance, positions it by attaching it to the transform or by setting the current position
 * once, applies optional distance overrides and starts it. Stop, TriggerCue, disabling and
 * destruction release the instance through the virtual ReleaseInstance and clear the handle, so
 * the next Play creates a fresh one.
 */
using System;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

[ExecuteInEditMode]
[DisallowMultipleComponent]
public class WobblySoundEmitter : WobblyAudioCameraTrigger
{
    public Action<WobblySoundEmitter> onPlay;
    public Action<WobblySoundEmitter> onStop;

    [EventRef][SerializeField] protected string soundEvent;

    [SerializeField] protected bool bOverride;
    [SerializeField][Range(0, 5000)] protected float overrideMinDistance = 10f;
    [SerializeField][Range(0, 5000)] protected float overrideMaxDistance = 100;

    [SerializeField] protected bool bUseColliderTriggers = true;
    [Tooltip("Whether to use TriggerCue on exit trigger")][SerializeField] private bool bTriggerCue;

    [SerializeField] protected bool bAttach;

    [SerializeField] protected STOP_MODE stopMode;

    /// <summary>
    /// Holds a valid handle only between Play and the next Stop or TriggerCue; each public method
    /// tests isValid to decide whether to act.
    /// </summary>
    protected EventInstance soundInstance;

    /// <summary>
    /// Unity editor callback when the component is added or reset; it moves the object to the Audio
    /// layer.
    /// </summary>
    private void Reset()
    {
        gameObject.layer = LayerMask.NameToLayer("Audio");
    }

    protected virtual EventInstance CreateInstance(string path)
    {
        return RuntimeManager.CreateInstance(soundEvent);
    }

    public void Play()
    {
        // A sound that is already playing is left alone, so repeated camera entries never stack
        // instances.
        if (soundInstance.isValid())
            return;

        soundInstance = CreateInstance(soundEvent);
        if (soundInstance.isValid())
        {
            // Attached instances follow the transform and rigidbody; otherwise this class sets the
            // position only here.
            if (bAttach)
                RuntimeManager.AttachInstanceToGameObject(soundInstance, transform,
                    GetComponent<Rigidbody>());
            else
                soundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform));

            if (bOverride)
            {
                soundInstance.setProperty(EVENT_PROPERTY.MINIMUM_DISTANCE, overrideMinDistance);
                soundInstance.setProperty(EVENT_PROPERTY.MAXIMUM_DISTANCE, overrideMaxDistance);
            }

            // Listeners are notified before the event actually starts.
            onPlay?.Invoke(this);
            soundInstance.start();
        }
    }
    
    public void TriggerCue()
    {
        if (!soundInstance.isValid())
            return;

        soundInstance.triggerCue();
        // Releasing after the cue lets FMOD free the event once it finishes, and clearing the
        // handle lets this emitter play again straight away.
        ReleaseInstance(soundInstance);
        soundInstance.clearHandle();
    }

    public void Stop(STOP_MODE mode = STOP_MODE.ALLOWFADEOUT)
    {
        if (!soundInstance.isValid())
            return;

        onStop?.Invoke(this);
        soundInstance.stop(mode);
        ReleaseInstance(soundInstance);
        soundInstance.clearHandle();
    }

    protected virtual void ReleaseInstance(EventInstance eventInstance)
    {
        eventInstance.release();
    }

    protected override void OnFirstCameraEnter(GameplayCamera gameplayCamera)
    {
        base.OnFirstCameraEnter(gameplayCamera);
        if (bUseColliderTriggers)
            Play();
    }

    protected override void OnLastCameraExit(GameplayCamera gameplayCamera)
    {
        base.OnLastCameraExit(gameplayCamera);

        if (bUseColliderTriggers)
        {
            if (bTriggerCue)
                TriggerCue();
            else
                Stop(stopMode);
        }
    }

    /// <summary>
    /// Stop returns early when nothing is playing, so a destroy that follows a disable does nothing
    /// more.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();
        Stop(STOP_MODE.IMMEDIATE);
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        Stop(stopMode);
    }

    public string GetSoundEvent()
    {
        return soundEvent;
    }

    public bool IsOverride()
    {
        return bOverride;
    }

    public float GetOverrideMinDistance()
    {
        return overrideMinDistance;
    }

    public float GetOverrideMaxDistance()
    {
        return overrideMaxDistance;
    }

    public EventInstance GetEventInstance()
    {
        return soundInstance;
    }

    public bool IsUsingColliderTriggers()
    {
        return bUseColliderTriggers;
    }

    protected virtual void OnDrawGizmos()
    {
        Gizmos.DrawIcon(transform.position, "FMODEmitter");
    }

    protected virtual void OnDrawGizmosSelected()
    {
        if (bOverride)
        {
            Gizmos.color = Color.white;
            Gizmos.DrawWireSphere(transform.position, overrideMinDistance);
            Gizmos.DrawWireSphere(transform.position, overrideMaxDistance);
        }
    }
}
