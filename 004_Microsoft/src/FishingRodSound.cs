/*
 * Plays the FMOD sounds for a fishing rod. SoundUpdate receives the rod's update packet and drives
 * three held loops: reeling, pulling the rod back and the rod creak. Each loop starts when its
 * condition turns on and is stopped and released when it turns off. The other public methods play
 * one-shot events, or run a fish-movement loop that is placed at a world position instead of
 * following the rod. Loops and cast or return sounds get an IsYourFishingRod parameter from the
 * driver stored by the last SoundUpdate. CleanUp stops and releases every held instance, and
 * OnDestroy calls it with an immediate stop.
 */
using FMODUnity;
using FMOD.Studio;
using FMOD;
using UnityEngine;

[DisallowMultipleComponent]
public class FishingRodSound : MonoBehaviour
{
    /// <summary>
    /// Event paths for each sound. An empty string turns that sound off, because every play method
    /// checks IsNullOrEmpty before creating anything.
    /// </summary>
    [SerializeField, EventRef] string castLineSound = "event:/Objects/FishingJob/Objects_Fishing_CastLine", returnLineSound = "event:/Objects/FishingJob/Objects_Fishing_ReturnLine",
        reelingCorrectSound = "event:/Objects/FishingJob/Objects_Fishing_Reeling_CorrectTime_Loop", reelingWrongSound = "event:/Objects/FishingJob/Objects_Fishing_Reeling_WrongTime_Loop",
        pullingRodBackSound = "event:/Objects/FishingJob/Objects_Fishing_PullingRodBack", enterFishingRodSound = "event:/Objects/FishingJob/Objects_Fishing_EnterFishingRod",
        exitFishingRodSound = "event:/Objects/FishingJob/Objects_Fishing_ExitFishingRod", fishBitesSound = "event:/Objects/FishingJob/Objects_Fishing_FishBites",
        successfullyPullingRodSound = "event:/Objects/FishingJob/Objects_Fishing_RodCreak_Loop", startCatchSound = "event:/Objects/FishingJob/Objects_Fishing_StartCatch",
        missFishSound = "event:/Objects/FishingJob/Objects_Fishing_MissFish";

    /// <summary>
    /// Packet from the latest SoundUpdate; UpdateReelingSound reads it rather than taking it as an
    /// argument.
    /// </summary>
    FishingRodDriverUpdatePacket updatePacket;
    /// <summary>
    /// Held instances; a cleared handle reports isValid false, which the code uses to mean not
    /// playing.
    /// </summary>
    EventInstance reelingInstance, pullingRodBackInstance, fishMovementInstance, successfullyPullingRodInstance;
    ActionEnterExitInteract actionInteract;
    /// <summary>
    /// Which reeling loop is playing: true for the wrong-time loop, false for the correct-time
    /// loop.
    /// </summary>
    bool bIsReelingWrong;

    void OnDestroy()
    {
        CleanUp(FMOD.Studio.STOP_MODE.IMMEDIATE);
    }

    public void SoundUpdate(ActionEnterExitInteract actionInteract, FishingRodDriverUpdatePacket updatePacket)
    {
        this.actionInteract = actionInteract;
        this.updatePacket = updatePacket;

        UpdateReelingSound();
        // The pulling-back loop runs while preparingValue is above 0.01, so a value such as 0.005
        // counts as off.
        SetPlayingPullingRodBack(updatePacket.preparingValue > 0.01f);
        SetPlayingSuccessfullyPullingRod(updatePacket.bSuccessingPullingRod);
    }

    void UpdateReelingSound()
    {
        if (updatePacket.bIsReelingIn)
        {
            // A new loop is built only when the fish-pulling state differs from the loop now
            // playing, or when no loop exists. While nothing changes, repeated updates leave the
            // running instance alone.
            if (updatePacket.bFishPulling != bIsReelingWrong || reelingInstance.isValid() == false)
            {
                if (reelingInstance.isValid())
                {
                    // triggerCue moves the event past its sustain point so the old loop can play
                    // out instead of cutting off. clearHandle then marks the slot empty for the
                    // next check.
                    reelingInstance.triggerCue();
                    reelingInstance.release();
                    reelingInstance.clearHandle();
                }

                bIsReelingWrong = updatePacket.bFishPulling;
                string sound = bIsReelingWrong ? reelingWrongSound : reelingCorrectSound;

                if (string.IsNullOrEmpty(sound) == false)
                {
                    reelingInstance = RuntimeManager.CreateInstance(sound);
                    RuntimeManager.AttachInstanceToGameObject(reelingInstance, transform);

                    SetIsYourFishingRod_ToInstanceParameter(reelingInstance);
                    reelingInstance.start();
                }
            }
        }
        else
        {
            if (reelingInstance.isValid())
            {
                reelingInstance.triggerCue();
                reelingInstance.release();
                reelingInstance.clearHandle();
            }
        }
    }

    /// <summary>
    /// Sets IsYourFishingRod to 1 only when a driver controller exists and is local, otherwise 0.
    /// Before any SoundUpdate, actionInteract is null, so the value is 0.
    /// </summary>
    void SetIsYourFishingRod_ToInstanceParameter(EventInstance instance)
    {
        if (actionInteract && actionInteract.GetDriverController() && actionInteract.GetDriverController().IsLocal())
        {
            instance.setParameterByName("IsYourFishingRod", 1f);
        }
        else
        {
            instance.setParameterByName("IsYourFishingRod", 0f);
        }
    }

    /// <summary>
    /// Stops all four held instances with the given mode and empties their handles. It can be
    /// called more than once, since each slot is checked with isValid first.
    /// </summary>
    public void CleanUp(STOP_MODE mode)
    {
        if (reelingInstance.isValid())
        {
            reelingInstance.stop(mode);
            reelingInstance.release();
            reelingInstance.clearHandle();
        }

        if (pullingRodBackInstance.isValid())
        {
            pullingRodBackInstance.stop(mode);
            pullingRodBackInstance.release();
            pullingRodBackInstance.clearHandle();
        }

        if (fishMovementInstance.isValid())
        {
            fishMovementInstance.stop(mode);
            fishMovementInstance.release();
            fishMovementInstance.clearHandle();
        }

        if (successfullyPullingRodInstance.isValid())
        {
            successfullyPullingRodInstance.stop(mode);
            successfullyPullingRodInstance.release();
            successfullyPullingRodInstance.clearHandle();
        }
    }

    /// <summary>
    /// One-shot pattern: release right after start, so FMOD frees the instance once it finishes and
    /// no handle is kept.
    /// </summary>
    public void PlayCastingSound()
    {
        if (string.IsNullOrEmpty(castLineSound) == false)
        {
            EventInstance instance = RuntimeManager.CreateInstance(castLineSound);
            RuntimeManager.AttachInstanceToGameObject(instance, gameObject.transform);

            SetIsYourFishingRod_ToInstanceParameter(instance);
            instance.start();
            instance.release();
        }
    }

    public void PlayReturnSound()
    {
        if (string.IsNullOrEmpty(returnLineSound) == false)
        {
            EventInstance instance = RuntimeManager.CreateInstance(returnLineSound);
            RuntimeManager.AttachInstanceToGameObject(instance, gameObject.transform);

            SetIsYourFishingRod_ToInstanceParameter(instance);
            instance.start();
            instance.release();
        }
    }

    /// <summary>
    /// Only one pulling-back instance exists at a time. Passing true while it plays does nothing,
    /// and passing false fades it out and frees the slot.
    /// </summary>
    void SetPlayingPullingRodBack(bool bPlaying)
    {
        if (bPlaying)
        {
            if (string.IsNullOrEmpty(pullingRodBackSound) == false && pullingRodBackInstance.isValid() == false)
            {
                pullingRodBackInstance = RuntimeManager.CreateInstance(pullingRodBackSound);
                RuntimeManager.AttachInstanceToGameObject(pullingRodBackInstance, transform);

                SetIsYourFishingRod_ToInstanceParameter(pullingRodBackInstance);
                pullingRodBackInstance.start();
            }
        }
        else
        {
            if (pullingRodBackInstance.isValid())
            {
                pullingRodBackInstance.stop(STOP_MODE.ALLOWFADEOUT);
                pullingRodBackInstance.release();
                pullingRodBackInstance.clearHandle();
            }
        }
    }

    /// <summary>
    /// Same start-once and fade-out-on-false rule as SetPlayingPullingRodBack, applied to the rod
    /// creak loop.
    /// </summary>
    public void SetPlayingSuccessfullyPullingRod(bool bPlaying)
    {
        if (bPlaying)
        {
            if (successfullyPullingRodInstance.isValid() == false && string.IsNullOrEmpty(successfullyPullingRodSound) == false)
            {
                successfullyPullingRodInstance = RuntimeManager.CreateInstance(successfullyPullingRodSound);
                RuntimeManager.AttachInstanceToGameObject(successfullyPullingRodInstance, transform);

                SetIsYourFishingRod_ToInstanceParameter(successfullyPullingRodInstance);
                successfullyPullingRodInstance.start();
            }
        }
        else
        {
            if (successfullyPullingRodInstance.isValid())
            {
                successfullyPullingRodInstance.stop(STOP_MODE.ALLOWFADEOUT);
                successfullyPullingRodInstance.release();
                successfullyPullingRodInstance.clearHandle();
            }
        }
    }

    /// <summary>
    /// Enter and exit sounds are attached to the rod's GameObject, so they follow it.
    /// </summary>
    public void PlayEnterRodSound()
    {
        if (string.IsNullOrEmpty(enterFishingRodSound) == false)
        {
            RuntimeManager.PlayOneShotAttached(enterFishingRodSound, gameObject);
        }
    }

    public void PlayExitRodSound()
    {
        if (string.IsNullOrEmpty(exitFishingRodSound) == false)
        {
            RuntimeManager.PlayOneShotAttached(exitFishingRodSound, gameObject);
        }
    }

    /// <summary>
    /// Bite, start-catch and miss sounds play at the given fish point and are not attached to any
    /// object.
    /// </summary>
    public void PlayFishBitingSound(Vector3 fishPoint)
    {
        if (string.IsNullOrEmpty(fishBitesSound) == false)
        {
            RuntimeManager.PlayOneShot(fishBitesSound, fishPoint);
        }
    }

    public void PlayStartCatchSound(Vector3 fishPoint)
    {
        if (string.IsNullOrEmpty(startCatchSound) == false)
        {
            RuntimeManager.PlayOneShot(startCatchSound, fishPoint);
        }
    }

    public void PlayMissFishSound(Vector3 fishPoint)
    {
        if (string.IsNullOrEmpty(missFishSound) == false)
        {
            RuntimeManager.PlayOneShot(missFishSound, fishPoint);
        }
    }

    /// <summary>
    /// Ignored while a movement loop already exists, even if movementSound is a different event.
    /// The instance is not attached, so SetFishMovementPosition must be called to move it.
    /// </summary>
    public void PlayFishMovementSound(string movementSound, Vector3 position)
    {
        if (string.IsNullOrEmpty(movementSound) == false && fishMovementInstance.isValid() == false)
        {
            fishMovementInstance = RuntimeManager.CreateInstance(movementSound);

            fishMovementInstance.set3DAttributes(RuntimeUtils.To3DAttributes(position));
            fishMovementInstance.start();
        }
    }

    public void StopFishMovementSound()
    {
        if (fishMovementInstance.isValid())
        {
            fishMovementInstance.stop(STOP_MODE.ALLOWFADEOUT);
            fishMovementInstance.release();
            fishMovementInstance.clearHandle();
        }
    }

    public void SetFishMovementPosition(Vector3 position, bool bIsMoving)
    {
        if (fishMovementInstance.isValid())
        {
            fishMovementInstance.set3DAttributes(RuntimeUtils.To3DAttributes(position));
            // Convert.ToSingle turns bIsMoving into 1 when moving and 0 when still.
            fishMovementInstance.setParameterByName("FishSpeed", System.Convert.ToSingle(bIsMoving));
        }
    }
}
