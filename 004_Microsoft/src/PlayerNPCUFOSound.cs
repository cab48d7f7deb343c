/*
 * Plays a looping UFO engine sound whose "VehicleSpeed" parameter follows how far the object moved
 * in each physics step. The engine starts in Awake when bEngineOnAwake is set, or through
 * TurnEngineOn. NetworkStart resolves the parameter ID that SetCurrentSpeed writes, and OnDestroy
 * or TurnEngineOff ends the instance.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class PlayerNPCUFOSound : PlayerVehicleSound
{
    [SerializeField]
    private bool bEngineOnAwake = false;

    [SerializeField]
    [EventRef]
    private string engineSound = "event:/Vehicles/Engine_UFO";

    private EventInstance engineInstance;
    private PARAMETER_ID engineInstance_VehicleSpeed;

    // Movement
    private Vector3 previousPosition;

    private void Awake()
    {
        if (bEngineOnAwake)
        {
            TurnEngineOn();
        }
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // PARAMETERS

        PARAMETER_DESCRIPTION paraDesc;
        // The parameter is looked up on the event description rather than on an instance, so the
        // ID can be resolved whether or not the engine is playing yet.
        RuntimeManager.GetEventDescription(engineSound).getParameterDescriptionByName("VehicleSpeed", out paraDesc);
        engineInstance_VehicleSpeed = paraDesc.id;         
    }

    private void OnDestroy()
    {
        if (engineInstance.isValid())
        {
            // The object is going away, so the sound is cut at once instead of fading.
            engineInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            engineInstance.release();
        }
    }

    private void FixedUpdate()
    {
        if (engineInstance.isValid())
        {
            Vector3 currentPosition = transform.position;
            // The value is distance per fixed step, not per second: moving 0.5 units in one 0.02 s
            // step sends 0.5, not 25.
            Vector3 dir = currentPosition - previousPosition;
            previousPosition = currentPosition;

            SetCurrentSpeed(dir.magnitude);
        }
    }

    private void SetCurrentSpeed(float speed)
    {
        if (!engineInstance.isValid())
        {
            return;
        }

        engineInstance.setParameterByID(engineInstance_VehicleSpeed, speed);
    }

    public void TurnEngineOn()
    {
        if (engineInstance.isValid())
        {
            return;
        }

        engineInstance = CreateAudioEvent(engineSound, true, true, true);
        if (engineInstance.isValid())
        {
            engineInstance.start();
        }
    }

    public void TurnEngineOff()
    {
        if (!engineInstance.isValid())
        {
            return;
        }

        DestroyAudioEvent_Stop(engineInstance, FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        // Clearing the handle makes isValid false, so a later TurnEngineOn creates a fresh
        // instance instead of returning early.
        engineInstance.clearHandle();
    }
}
