/*
 * Plays a looping engine event for the hot air balloon, whose "VehicleSpeed" parameter tracks
 * movement and which is started and stopped by engine on/off calls. NetworkStart resolves the
 * parameter ID used by the later calls. Each method checks the handle's validity first, so
 * repeated on or off calls do nothing extra.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class PlayerHotAirBalloonSound : PlayerVehicleSound
{
    [Header("Events")]
    [EventRef]
    [SerializeField] private string vehicleEngineEvent = "event:/Vehicles/Engine_HotAirBalloon";

    private EventInstance e_VehicleEngine;
    private PARAMETER_ID p_VehicleEngine_VehicleSpeed;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // get parameters from events
        RuntimeManager.GetEventDescription(this.vehicleEngineEvent).getParameterDescriptionByName("VehicleSpeed", out PARAMETER_DESCRIPTION p_desc_VehicleEngine_VehicleSpeed);
        // The ID is cached once and reused for speed updates on every new instance.
        p_VehicleEngine_VehicleSpeed = p_desc_VehicleEngine_VehicleSpeed.id;
    }

    public void SetCurrentSpeed(float currentSpeed)
    {
        if (!e_VehicleEngine.isValid())
            return;

        e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleSpeed, currentSpeed);
    }

    public void TurnEngineOn()
    {
        // An existing instance means the engine is already on, so no second one is created.
        if (e_VehicleEngine.isValid())
            return;

        e_VehicleEngine = CreateAudioEvent(vehicleEngineEvent, true, true, true);
        if (e_VehicleEngine.isValid())
        {
            e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleSpeed, 0.0f);

            e_VehicleEngine.start();
        }
    }

    public void TurnEngineOff()
    {
        if (!e_VehicleEngine.isValid())
            return;

        DestroyAudioEvent_TriggerCue(e_VehicleEngine);
        // Clearing the handle makes isValid false, which lets the next TurnEngineOn create a fresh
        // instance and stops SetCurrentSpeed from writing.
        e_VehicleEngine.clearHandle();
    }

    private void Cleanup()
    {
        // Disabling stops the sound immediately, unlike TurnEngineOff's cue-triggered ending.
        DestroyAudioEvent_Stop(e_VehicleEngine, STOP_MODE.IMMEDIATE);
        e_VehicleEngine.clearHandle();
    }

    void OnDisable()
    {
        Cleanup();
    }
}
