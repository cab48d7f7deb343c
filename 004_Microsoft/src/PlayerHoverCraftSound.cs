/*
 * Manages a looping hovercraft engine FMOD event whose VehicleSpeed parameter follows the speed
 * passed in. StartEngineSound and StopEngineSound each do nothing when the instance is already in
 * the requested state, and SetEngineSpeed does nothing until the engine has started. Water enter
 * and exit impact sounds are switched off at network start.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;
using HawkNetworking;

public class PlayerHoverCraftSound : PlayerVehicleSound
{
    [SerializeField, EventRef] private string engineSound = "event:/Vehicles/Engine_Hovercraft";
    private EventInstance engineInstance;
    
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        SetVehicleWaterImpactOn(VehicleWaterEnterExitSound.None);
    }

    private void OnDisable()
    {
        if (engineInstance.isValid())
        {
            // Disabling stops the sound at once, then releases and clears the handle so a later
            // StartEngineSound creates a fresh instance.
            engineInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            engineInstance.release();
            engineInstance.clearHandle();
        }
    }

    public void StartEngineSound()
    {
        if (engineInstance.isValid())
        {
            return;
        }
        
        engineInstance = CreateAudioEvent(engineSound, true, true, true);
        engineInstance.start();
    }

    public void StopEngineSound()
    {
        if (engineInstance.isValid() == false)
        {
            return;
        }

        DestroyAudioEvent_TriggerCue(engineInstance);
        // Clearing the handle makes isValid false, which lets StartEngineSound create a new
        // instance later.
        engineInstance.clearHandle();
    }

    public void SetEngineSpeed(float currentSpeed)
    {
        if (engineInstance.isValid() == false)
        {
            return;
        }
        
        engineInstance.setParameterByName("VehicleSpeed", currentSpeed);
    }
}
