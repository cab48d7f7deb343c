/*
 * Owns the bumper car's looping engine sound: PlayerBumperCar starts and stops it, and
 * PlayerBumperCarMovement feeds the speed parameter through the id cached in NetworkStart. Only
 * one instance exists at a time; starting while one is valid does nothing, and speed updates are
 * dropped while none exists. Destroying the component stops the sound immediately instead of
 * fading it.
 */
using UnityEngine;
using HawkNetworking;
using FMODUnity;
using FMOD.Studio;

public class PlayerBumperCarSound : PlayerVehicleSound
{
    [SerializeField]
    [EventRef]
    private string sound = "event:/Vehicles/Engine_BumperCar";

    private EventInstance soundInstance;
    private PARAMETER_ID soundInstance_VehicleSpeed;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        RuntimeManager.GetEventDescription(sound).getParameterDescriptionByName("VehicleSpeed", out PARAMETER_DESCRIPTION parameterDescription);
        soundInstance_VehicleSpeed = parameterDescription.id;
    }

    public void TurnEngineOn()
    {
        if (!soundInstance.isValid())
        {
            soundInstance = CreateAudioEvent(sound, true, true, true);
            if (soundInstance.isValid())
            {
                soundInstance.start();
            }
        }
    }

    public void TurnEngineOff()
    {
        if (soundInstance.isValid())
        {
            DestroyAudioEvent_Stop(soundInstance, FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            // Clearing the handle makes the next TurnEngineOn build a new instance.
            soundInstance.clearHandle();
        }
    }

    public void SetCurrentSpeed(float currentSpeed)
    {
        if (soundInstance.isValid())
        {
            soundInstance.setParameterByID(soundInstance_VehicleSpeed, currentSpeed);
        }
    }

    private void OnDestroy()
    {
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }
}
