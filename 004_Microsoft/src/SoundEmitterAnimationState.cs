/*
 * Plays an FMOD event for as long as an Animator state is active. Entering the state starts the
 * event, and exiting ends it with a cue or a fade and releases it through WobblySoundRoomManager.
 * The sound room and an optional position override are looked up on the Animator's GameObject
 * through the two reference components. If the behaviour is disabled mid-state the sound stops at
 * once, and re-enabling it while still in the state starts the sound again.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;
using UnityEngine.Serialization;

public class SoundEmitterAnimationState : StateMachineBehaviour
{
    [SerializeField, EventRef] private string sound;

    [SerializeField] private bool bTriggerCue;

    [SerializeField] private bool bAttached;

    [SerializeField] private string overrideTransformKey;

    private EventInstance soundInstance;
    private SoundRoomData soundRoomData;

    private bool bInState;

    private Animator animator;

    //OnStateEnter is called when a transition starts and the state machine starts to evaluate this state
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);

        // The animator is cached because OnEnable has no parameters to get it from.
        this.animator = animator;

        bInState = true;

        PlaySound();
    }

    //OnStateExit is called when a transition ends and the state machine finishes evaluating this state
    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);

        bInState = false;
        
        if (soundInstance.isValid())
        {
            if (bTriggerCue)
            {
                soundInstance.triggerCue();
            }
            else
            {
                soundInstance.stop(STOP_MODE.ALLOWFADEOUT);
            }
            WobblySoundRoomManager.ReleaseInstance(soundRoomData, soundInstance);
            soundInstance.clearHandle();
        }
    }

    private void PlaySound()
    {
        // A still-valid instance is not replaced, so no second sound is stacked on top of it.
        // Nothing plays until OnStateEnter has stored an animator.
        if (!soundInstance.isValid() && animator)
        {
            SoundEmitterAnimation_SoundRoomReference soundRoomReference =
                animator.GetComponent<SoundEmitterAnimation_SoundRoomReference>();
            if (soundRoomReference)
            {
                // Without the reference component, the previous value is kept, which is null on
                // the first play.
                soundRoomData = soundRoomReference.GetSoundRoomData();
            }
            
            Transform overrideTransform = null;
            if (!string.IsNullOrEmpty(overrideTransformKey))
            {
                SoundEmitterAnimation_SoundTransformOverrideReference overrideTransformReference =
                    animator.GetComponent<SoundEmitterAnimation_SoundTransformOverrideReference>();
                if (overrideTransformReference)
                {
                    // A key with no entry returns null and falls through to the animator's own
                    // transform.
                    overrideTransform = overrideTransformReference.Get(overrideTransformKey);
                }
            }
            if (!overrideTransform)
            {
                overrideTransform = animator.transform;
            }
            
            soundInstance = WobblySoundRoomManager.CreateInstance(soundRoomData, sound);
            if (bAttached)
            {
                // The animator's Rigidbody, if any, is passed so its velocity can feed the event's
                // 3D attributes.
                RuntimeManager.AttachInstanceToGameObject(soundInstance, overrideTransform,
                    animator.transform.GetComponent<Rigidbody>());
            }
            else
            {
                soundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(overrideTransform.position));
            }
            
            soundInstance.start();
        }
    }

    private void OnEnable()
    {
        if (bInState)
        {
            PlaySound();
        }
    }

    private void OnDisable()
    {
        if (soundInstance.isValid())
        {
            // Stopped immediately rather than faded. bInState is left untouched so OnEnable can
            // restart the sound.
            soundInstance.stop(STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoomData, soundInstance);
            soundInstance.clearHandle();
        }
    }

    private void OnDestroy()
    {
        if (soundInstance.isValid())
        {
            soundInstance.stop(STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoomData, soundInstance);
        }
    }
}
