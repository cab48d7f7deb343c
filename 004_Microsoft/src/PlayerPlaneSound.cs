/*
 * Plays the plane's engine event and feeds it speed and an engine-load flag. Parameter IDs are
 * resolved once, on the first TurnEngineOn. SetCurrentSpeedMPH does nothing while no instance
 * exists, and the cutscene helpers wrap on and off with fixed values.
 */
using System;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerPlaneSound : PlayerVehicleSound
{
    [Header("Events")]
    [EventRef]
    [SerializeField]
    private string vehicleEngineEvent = "event:/Vehicles/Engine_BiPlane";

    protected FMOD.Studio.EventInstance e_VehicleEngine;
    protected FMOD.Studio.PARAMETER_ID p_VehicleEngine_VehicleSpeed;
    protected FMOD.Studio.PARAMETER_ID p_VehicleEngine_EngineLoad;

    /// <summary>
    /// Guards LoadParameters so the event description is queried only once per component.
    /// </summary>
    private bool bLoadParameters = false;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    private void LoadParameters()
    {
        if (bLoadParameters)
        {
            return;
        }
        bLoadParameters = true;

        PARAMETER_DESCRIPTION parameterDescription;

        // Engine
        EventDescription engineEventDesc = RuntimeManager.GetEventDescription(vehicleEngineEvent);

        engineEventDesc.getParameterDescriptionByName("VehicleSpeed", out parameterDescription);
        p_VehicleEngine_VehicleSpeed = parameterDescription.id;

        engineEventDesc.getParameterDescriptionByName("EngineLoad", out parameterDescription);
        p_VehicleEngine_EngineLoad = parameterDescription.id;
    }

    public void Start_Cutscene()
    {
        TurnEngineOn();
        // During a cutscene the engine runs at a fixed 50 with load on.
        SetCurrentSpeedMPH(50, true);
    }

    public void End_Cutscene()
    {
        TurnEngineOff();
        SetCurrentSpeedMPH(0, false);
    }

    public virtual void TurnEngineOn()
    {
        if (e_VehicleEngine.isValid())
        {
            return;
        }

        // First Load
        LoadParameters();

        e_VehicleEngine = CreateAudioEvent(vehicleEngineEvent, true, true, true);

        if (e_VehicleEngine.isValid())
        {
            // A fresh instance starts at speed 0 until SetCurrentSpeedMPH is first called.
            e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleSpeed, .0f);
            e_VehicleEngine.start();
        }
    }

    public virtual void TurnEngineOff()
    {
        if (!e_VehicleEngine.isValid())
        {
            return;
        }

        // Release
        DestroyAudioEvent_TriggerCue(e_VehicleEngine);
        // Clearing the handle lets the next TurnEngineOn build a new instance, and until then
        // SetCurrentSpeedMPH does nothing.
        e_VehicleEngine.clearHandle();
    }

    public void SetCurrentSpeedMPH(float mph, bool bEngineLoad)
    {
        if (!e_VehicleEngine.isValid())
        {
            return;
        }

        e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleSpeed, mph);
        // Convert.ToInt32 maps the flag to 1 for true and 0 for false.
        e_VehicleEngine.setParameterByID(p_VehicleEngine_EngineLoad, Convert.ToInt32(bEngineLoad));
    }

    private void Cleanup()
    {
        // Unlike TurnEngineOff, disabling stops the sound immediately.
        DestroyAudioEvent_Stop(e_VehicleEngine, FMOD.Studio.STOP_MODE.IMMEDIATE);
        e_VehicleEngine.clearHandle();
    }

    private void OnDisable()
    {
        Cleanup();
    }
}
