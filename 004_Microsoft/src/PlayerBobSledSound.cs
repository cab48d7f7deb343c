/*
 * Runs the bobsled's looping engine sound and feeds it forward speed, sideways speed and
 * grounding. NetworkStart resolves the three parameter ids by name once, and SetCurrentSpeed
 * writes through those ids, so no name lookup happens per update. TurnEngineOn and TurnEngineOff
 * create and tear down the single instance, and UpdateSpeed has no effect while the engine is off.
 */
using UnityEngine;
using HawkNetworking;
using FMODUnity;
using FMOD.Studio;

public class PlayerBobSledSound : PlayerVehicleSound
{
    [SerializeField]
    private string sound = "event:/Vehicles/Engine_Tabogon";

    /// <summary>
    /// Single engine instance; a cleared or never-created handle reads as invalid, which is what
    /// the on and off guards test.
    /// </summary>
    private EventInstance soundInstance;
    private PARAMETER_ID soundInstance_CurrentSpeedZ;
    private PARAMETER_ID soundInstance_CurrentSpeedX;
    private PARAMETER_ID soundInstance_IsGrounded;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        var eventDescription = RuntimeManager.GetEventDescription(sound);

        eventDescription.getParameterDescriptionByName("VehicleSpeed", out var parameterDescription);
        soundInstance_CurrentSpeedZ = parameterDescription.id;
        eventDescription.getParameterDescriptionByName("VelocityX", out parameterDescription);
        soundInstance_CurrentSpeedX = parameterDescription.id;
        eventDescription.getParameterDescriptionByName("IsGrounded", out parameterDescription);
        soundInstance_IsGrounded = parameterDescription.id;
    }

    private void OnDestroy()
    {
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }

    public void UpdateSpeed(float forwardSpeed, float rightSpeed, bool bGrounded)
    {
        SetCurrentSpeed(forwardSpeed, rightSpeed, bGrounded);
    }

    public void TurnEngineOn()
    {
        // Repeated calls are ignored while an instance is already valid.
        if (soundInstance.isValid())
        {
            return;
        }

        soundInstance = CreateAudioEvent(sound, true, true, true);
        if (soundInstance.isValid())
        {
            soundInstance.start();
        }
    }

    public void TurnEngineOff()
    {
        if (!soundInstance.isValid())
        {
            return;
        }

        DestroyAudioEvent_Stop(soundInstance, FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        // Clearing the handle lets the next TurnEngineOn create a new instance.
        soundInstance.clearHandle();
    }

    private void SetCurrentSpeed(float forwardSpeed, float rightSpeed, bool bGrounded)
    {
        if (soundInstance.isValid())
        {
            // Speeds are scaled by 100 and grounding is sent as 1 or 0, e.g. a forward speed of
            // 0.3 becomes 30.
            soundInstance.setParameterByID(soundInstance_CurrentSpeedZ, forwardSpeed * 100f);
            soundInstance.setParameterByID(soundInstance_CurrentSpeedX, rightSpeed * 100f);
            soundInstance.setParameterByID(soundInstance_IsGrounded, System.Convert.ToSingle(bGrounded));
        }
    }
}
