using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Responsible for the train's sound effects, engine and horn
/// </summary>
[DisallowMultipleComponent]
public class PlayerTrainSound : PlayerVehicleSound
{
    // Events
    [Header("Events")]
    [EventRef, SerializeField]
    private string vehicleEngineEvent = "event:/Vehicles/Engine_SteamTrain";

    /// <summary>
    /// FMOD event paths, which the inspector can override.
    /// </summary>
    [EventRef, SerializeField]
    private string vehicleHornEvent = "event:/Vehicles/Horns/TrainWhistleLoop_1";

    // FMOD

    private EventInstance e_VehicleEngine = new EventInstance();

    /// <summary>
    /// Looked up once in NetworkStart and then used for every speed update.
    /// </summary>
    private PARAMETER_ID p_VehicleEngine_VehicleSpeed = new PARAMETER_ID();

    private EventInstance e_VehicleHorn = new EventInstance();

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Get the parameters needed for FMOD

        // Engine

        // Get Vehicle Speed
        RuntimeManager.GetEventDescription(vehicleEngineEvent).getParameterDescriptionByName("VehicleSpeed", out PARAMETER_DESCRIPTION p_VehicleSpeed);

        // Resolved by id once here, so SetCurrentSpeed can skip a lookup by name on every call.
        p_VehicleEngine_VehicleSpeed = p_VehicleSpeed.id;
    }

    /// <summary>
    /// Plays horn effect
    /// </summary>
    /// <param name="bHornOn"></param>
    public void Horn(bool bHornOn)
    {
        // True to turn on, False to turn off
        if (bHornOn)
        {
            // The handle being valid means the horn is already playing, so holding the horn down
            // does not start more instances.
            if (!e_VehicleHorn.isValid())
            {
                e_VehicleHorn = CreateAudioEvent(vehicleHornEvent, true, true, true);
                
                if (e_VehicleHorn.isValid())
                {
                    e_VehicleHorn.start();
                }
            }
        }
        else
        {
            if (e_VehicleHorn.isValid())
            {
                DestroyAudioEvent_Stop(e_VehicleHorn, FMOD.Studio.STOP_MODE.ALLOWFADEOUT);

                // The handle is cleared so the next press builds a new instance and does not reuse
                // the stopped one.
                e_VehicleHorn.clearHandle();
            }
        }
    }

    /// <summary>
    /// Turns on the train engine, idle sound
    /// </summary>
    public void TurnEngineOn()
    {
        // Calling this again while the engine is running does nothing.
        if (e_VehicleEngine.isValid())
        {
            return;
        }

        e_VehicleEngine = CreateAudioEvent(vehicleEngineEvent, true, true, true);

        if (e_VehicleEngine.isValid())
        {
            // Reset our vehicle speed parameter to 0
            e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleSpeed, 0);

            e_VehicleEngine.start();
        }
    }

    /// <summary>
    /// Stops the engine idle sound
    /// </summary>
    /// <param name="bImmediate"></param>
    public void TurnEngineOff(bool bImmediate = false)
    {
        if (!e_VehicleEngine.isValid())
        {
            return;
        }

        if (bImmediate)
        {
            DestroyAudioEvent_Stop(e_VehicleEngine, FMOD.Studio.STOP_MODE.IMMEDIATE);
        }
        else
        {
            // Drops the speed parameter before the fade-out, so the engine winds down rather than
            // stopping at full revs.
            SetCurrentSpeed(0.0f);

            DestroyAudioEvent_Stop(e_VehicleEngine, FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        }

        // Cleared so isValid becomes false and TurnEngineOn can create a new instance.
        e_VehicleEngine.clearHandle();
    }

    /// <summary>
    /// Sets the movement speed of the vehicle
    /// </summary>
    /// <param name="currentSpeed"></param>
    public void SetCurrentSpeed(float currentSpeed)
    {
        if (!e_VehicleEngine.isValid())
        {
            return;
        }

        e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleSpeed, currentSpeed);
    }

    public void Cleanup()
    {
        Horn(false);
        
        // Stops at once because the object is going away. A fade-out would outlive it.
        TurnEngineOff(true);
    }

    // Unity Event
    private void OnDestroy()
    {
        Cleanup();
    }
}
