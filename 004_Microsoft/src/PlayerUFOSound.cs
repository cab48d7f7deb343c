/*
 * Drives the UFO engine loop through FMOD. SetEngineOn creates and starts the engine event and
 * launches a coroutine; every physics step, that coroutine turns the distance moved into the
 * VehicleSpeed parameter. Turning the engine off cues the event's end, releases it and stops the
 * coroutine. SetTractorBeamOn writes the TractorBeam parameter. Both parameter IDs are looked up
 * lazily, the first time a parameter is set on a valid instance.
 */
using FMOD;
using FMOD.Studio;
using FMODUnity;
using System;
using System.Collections;
using UnityEngine;


public class PlayerUFOSound : PlayerVehicleSound
{
    [SerializeField]
    [EventRef]
    string engineSound = "event:/Vehicles/Engine_UFO";
    [SerializeField]
    [EventRef]
    string gearUpSound = "event:/Vehicles/UFO_LandingGear_Up";
    [SerializeField]
    [EventRef]
    string gearDownSound = "event:/Vehicles/UFO_LandingGear_Down";

    /// <summary>
    /// Reused by VehicleUpdate so that each physics-step wait does not allocate.
    /// </summary>
    WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();

    EventInstance engineInstance = new EventInstance();
    PARAMETER_ID engineInstance_VehicleSpeed = new PARAMETER_ID();
    PARAMETER_ID engineInstance_TractorBeam = new PARAMETER_ID();

    bool bBeamOn;

    /// <summary>
    /// Set by Initialize so the parameter-ID lookup on the event description runs only once.
    /// </summary>
    bool bInit;

    Coroutine vehicleUpdateCoroutine;


    void Initialize()
    {
        if (bInit)
            return;

        bInit = true;


        PARAMETER_DESCRIPTION desc;
        EventDescription ed = RuntimeManager.GetEventDescription(engineSound);

        ed.getParameterDescriptionByName("VehicleSpeed", out desc);
        engineInstance_VehicleSpeed = desc.id;

        ed.getParameterDescriptionByName("TractorBeam", out desc);
        engineInstance_TractorBeam = desc.id;
    }

    void OnDisable()
    {
        if (engineInstance.isValid())
        {
            DestroyAudioEvent_Stop(engineInstance, FMOD.Studio.STOP_MODE.IMMEDIATE);
            engineInstance.release();
        }

        // Unity stops coroutines on disable, so drop the stale handle to allow a restart.
        vehicleUpdateCoroutine = null;
    }

    IEnumerator VehicleUpdate()
    {
        Vector3 previousPosition = transform.position;

        while (true)
        {
            yield return fixedUpdate;

            Vector3 position = transform.position;
            float distanceMoved = (position - previousPosition).magnitude;
            previousPosition = position;

            // Speed is the displacement in one step times 100, not divided by the step length.
            // Moving 0.05 units in one fixed step gives a VehicleSpeed of 5.
            SetVehicleSpeed(distanceMoved * 100f);
        }
    }

    void PlayGearUpSound()
    {
        RuntimeManager.PlayOneShotAttached(gearUpSound, gameObject);
    }

    void PlayGearDownSound()
    {
        RuntimeManager.PlayOneShotAttached(gearDownSound, gameObject);
    }

    void SetVehicleSpeed(float vehicleSpeed)
    {
        if (engineInstance.isValid())
        {
            // The IDs are fetched here, on first use, and not at startup. Without this call the
            // parameter would be set through a default-constructed ID.
            Initialize();
            engineInstance.setParameterByID(engineInstance_VehicleSpeed, vehicleSpeed);
        }
    }

    public void SetEngineOn(bool bEngineOn)
    {
        if (bEngineOn)
        {
            if (!engineInstance.isValid())
            {
                engineInstance = CreateAudioEvent(engineSound, true, true, true);
                engineInstance.start();
            }

            if (vehicleUpdateCoroutine == null)
            {
                vehicleUpdateCoroutine = StartCoroutine(VehicleUpdate());
            }
        }
        else
        {
            if (engineInstance.isValid())
            {
                DestroyAudioEvent_TriggerCue(engineInstance);
                engineInstance.release();
                // Clearing the handle makes isValid false, so the next SetEngineOn(true) builds a
                // fresh instance.
                engineInstance.clearHandle();
            }

            if (vehicleUpdateCoroutine != null)
            {
                StopCoroutine(vehicleUpdateCoroutine);
                vehicleUpdateCoroutine = null;
            }
        }
    }

    public void SetTractorBeamOn(bool bBeamOn)
    {
        if (engineInstance.isValid())
        {
            Initialize();
            this.bBeamOn = bBeamOn;
            // Convert.ToSingle maps true to 1 and false to 0 for the FMOD parameter.
            engineInstance.setParameterByID(engineInstance_TractorBeam, Convert.ToSingle(bBeamOn));
        }
    }
}
