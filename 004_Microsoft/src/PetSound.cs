/*
 * Plays a pet's looping FMOD event attached to its transform while enabled, plus one-shot flourish
 * and movement events in its sound room. PetMovement drives the loop's IsIdle, IsResting and Speed
 * parameters and pauses it during flourishes. Parameter IDs are looked up once, on the first
 * start. Idle and resting values set while no instance exists are stored and applied when the loop
 * starts.
 */
using UnityEngine;
using FMODUnity;

[DisallowMultipleComponent]
public class PetSound : MonoBehaviour
{
    [SerializeField]
    [EventRef]
    private string petSound;

    [SerializeField]
    [EventRef]
    private string petFlourish;

    [SerializeField]
    [EventRef]
    private string petMovement;

    [SerializeField]
    private SoundRoomData soundRoom;

    [SerializeField] [Tooltip("When the pet sound needs to sync to an animation and so needs to be a oneshot.")]
    private bool bUsePetSoundOneshot;

    private FMOD.Studio.PARAMETER_ID petSound_IsIdle_id;
    private FMOD.Studio.PARAMETER_ID petSound_IsResting_id;
    private FMOD.Studio.PARAMETER_ID petSound_Speed_id;

    private FMOD.Studio.EventInstance petSoundInstance;
    private bool bIsIdling;
    private bool bIsResting;

    /// <summary>
    /// Time.time of the last movement sound, used for its 0.1 second throttle.
    /// </summary>
    private float time;

    private bool bPetInit;

    private void Init()
    {
        // Guarded so the parameter lookups run once per component, even when no event is set.
        if (bPetInit)
        {
            return;
        }

        bPetInit = true;

        if (petSound != null && petSound.Length > 0)
        {
            FMOD.Studio.EventDescription petSoundDescription = FMODUnity.RuntimeManager.GetEventDescription(petSound);
            FMOD.Studio.PARAMETER_DESCRIPTION paramDesc;
            petSoundDescription.getParameterDescriptionByName("IsIdle", out paramDesc);
            petSound_IsIdle_id = paramDesc.id;
            petSoundDescription.getParameterDescriptionByName("IsResting", out paramDesc);
            petSound_IsResting_id = paramDesc.id;
            petSoundDescription.getParameterDescriptionByName("Speed", out paramDesc);
            petSound_Speed_id = paramDesc.id;
        }
    }

    private void OnEnable()
    {
        // Starting is handed to PerFrameManager.Run rather than done here; StartPetSound rechecks
        // that the object still exists and is active.
        PerFrameManager.Run(StartPetSound);
    }

    private void OnDisable()
    {
        StopPetSound();
    }

    private void StartPetSound()
    {
        if (!this || !this.gameObject)
        {
            return;
        }

        Init();

        // An existing valid instance, an empty event name or an inactive object leaves nothing to
        // start.
        if (petSoundInstance.isValid() || petSound == null || petSound.Length == 0 || !gameObject.activeInHierarchy)
        {
            return;
        }

        petSoundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, petSound, 1.0f);
        FMODUnity.RuntimeManager.AttachInstanceToGameObject(petSoundInstance, transform);
        // Reapplies the stored flags so values set before the instance existed take effect.
        SetIsIdling(bIsIdling);
        SetIsResting(bIsResting);
        petSoundInstance.start();
    }

    private void StopPetSound()
    {
        if (!petSoundInstance.isValid())
        {
            return;
        }

        petSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
        WobblySoundRoomManager.ReleaseInstance(soundRoom, petSoundInstance);
        // Clearing the handle makes isValid false, so the setters do nothing until the next start.
        petSoundInstance.clearHandle();
    }

    public void SetPetSoundPaused(bool bPaused)
    {
        if (petSoundInstance.isValid())
        {
            petSoundInstance.setPaused(bPaused);
        }
    }
    
    public void PetSoundOneShot()
    {
        if (!bUsePetSoundOneshot)
        {
            return;
        }
        // Restarts the loop from the beginning, then drops the handle so the started instance is
        // no longer controlled here and a later StartPetSound creates a fresh one.
        StopPetSound();
        StartPetSound();
        WobblySoundRoomManager.ReleaseInstance(soundRoom, petSoundInstance);
        petSoundInstance.clearHandle();
    }

    public void EnterMovementSound()
    {
        if(Time.time - time >= .1f)
        {
            time = Time.time;
            // Any exception from playing the movement sound is discarded.
            try
            {
                if (!string.IsNullOrEmpty(petMovement))
                {
                    WobblySoundRoomManager.PlayOneShotAttached(soundRoom, petMovement, gameObject);
                }
            }
            catch{}
        }
    }

    public void SetIsIdling(bool bIsIdling)
    {
        this.bIsIdling = bIsIdling;
        if (petSoundInstance.isValid())
        {
            // Booleans are sent to FMOD as 0 or 1.
            petSoundInstance.setParameterByID(petSound_IsIdle_id, System.Convert.ToInt32(bIsIdling));
        }
    }

    public void SetIsResting(bool bIsResting)
    {
        this.bIsResting = bIsResting;
        if (petSoundInstance.isValid())
        {
            petSoundInstance.setParameterByID(petSound_IsResting_id, System.Convert.ToInt32(bIsResting));
        }
    }

    public void TriggerFlourish()
    {
        if (petFlourish != null && petFlourish.Length > 0)
        {
            WobblySoundRoomManager.PlayOneShotAttached(soundRoom, petFlourish, gameObject);
        }
    }

    public void SetSpeed(float speed)
    {
        if (petSoundInstance.isValid())
        {
            petSoundInstance.setParameterByID(petSound_Speed_id, speed);
        }
    }
}
