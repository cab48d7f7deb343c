/*
 * Plays the monster's enter, exit and eat animations on two animators and keeps one FMOD sound
 * instance attached to the monster model. The mission calls MonsterEnter, MonsterExit and
 * MonsterEat. OnMonsterEntered and OnMonsterExited raise the matching actions and stop the walk.
 * Exit also stops and releases the sound so a later enter makes a new one.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class PowerPlantJobToxicMonsterAnimation : MonoBehaviour
{
    /// <summary>
    /// Drives walking and eating; the enter and exit triggers go to the Animator on this object
    /// instead.
    /// </summary>
    [SerializeField]
    private Animator monsterAnimator;

    [SerializeField]
    private SoundRoom soundRoom;

    [SerializeField, EventRef]
    private string sound = "event:/Objects/Objects_QuarryMonster";

    public System.Action onMonsterEntered;
    public System.Action onMonsterExited;

    private Animator animator;
    private EventInstance soundInstance;

    private void Awake()
    {
        // Both this and MonsterEnter create the sound only when none is valid, so just one
        // instance exists; it only starts playing once MonsterEnter is called.
        if (!soundInstance.isValid())
        {
            soundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, sound);
            if (soundInstance.isValid())
            {
                RuntimeManager.AttachInstanceToGameObject(soundInstance, monsterAnimator.transform);
            }
        }
    }

    private void OnDestroy()
    {
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, soundInstance);
        }
    }

    /// <summary>
    /// Finds the Animator on first use; RequireComponent ensures this object has one.
    /// </summary>
    void CheckAnimator()
    {
        if (!animator)
        {
            animator = GetComponent<Animator>();
        }
    }

    public void OnMonsterEntered()
    {
        onMonsterEntered?.Invoke();

        if (monsterAnimator)
        {
            monsterAnimator.SetBool("bWalking", false);
        }
    }

    public void OnMonsterExited()
    {
        onMonsterExited?.Invoke();

        if (monsterAnimator)
        {
            monsterAnimator.SetBool("bWalking", false);
        }

        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, soundInstance);
            // Clearing the handle makes isValid false, so the next MonsterEnter creates a new
            // instance.
            soundInstance.clearHandle();
        }
    }

    public void MonsterEnter()
    {
        CheckAnimator();

        if (!soundInstance.isValid())
        {
            soundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, sound);
            if (soundInstance.isValid())
            {
                RuntimeManager.AttachInstanceToGameObject(soundInstance, monsterAnimator.transform);
                soundInstance.start();
            }
        }
        else
        {
            // A valid instance that has stopped is restarted rather than recreated; one still
            // playing is left alone.
            soundInstance.getPlaybackState(out PLAYBACK_STATE playbackState);
            if (playbackState == PLAYBACK_STATE.STOPPED)
            {
                soundInstance.start();
            }
        }

        if (animator)
        {
            animator.SetTrigger("tEnter");
        }

        if (monsterAnimator)
        {
            monsterAnimator.SetBool("bWalking", true);
        }
    }

    public void MonsterExit()
    {
        CheckAnimator();

        if (animator)
        {
            animator.SetTrigger("tExit");
        }

        if (monsterAnimator)
        {
            monsterAnimator.SetBool("bWalking", true);
        }

        if (soundInstance.isValid())
        {
            // triggerCue lets the FMOD event move past its sustain point, so the sound can play
            // out its ending.
            soundInstance.triggerCue();
        }
    }

    public void MonsterEat()
    {
        if (monsterAnimator)
        {
            monsterAnimator.SetTrigger("tEat");
        }

        if (soundInstance.isValid())
        {
            // Setting 0 and then 1 makes each call change the parameter, even if it was already 1.
            soundInstance.setParameterByName("IsEating", 0.0f);
            soundInstance.setParameterByName("IsEating", 1.0f);
        }
    }
}
