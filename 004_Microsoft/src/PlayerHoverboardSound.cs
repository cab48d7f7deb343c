/*
 * Plays the hoverboard's looping engine event and its impact one-shots through FMOD. StartEngine
 * creates the engine instance, SetVelocityHover feeds it VehicleSpeed and VehicleHover, and
 * StopEngine or disabling tears it down. The server decides on impacts, plays the sound and sends
 * the surface as one byte to all peers. ClientPlayImpact turns that byte back into a WobblySurface
 * and plays the same sound.
 */
using FMOD;
using FMODUnity;
using FMOD.Studio;
using HawkNetworking;
using UnityEngine;

public class PlayerHoverboardSound : PlayerVehicleSound
{
    [SerializeField, EventRef] private string engineSound = "event:/Vehicles/Engine_Hoverboard";
    [SerializeField, EventRef] private string impactSound = "event:/Impacts/Impacts_Hoverboard";
    
    private byte RPC_CLIENT_PLAY_IMPACT;
    
    private EventInstance engineInstance;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_IMPACT = networkObject.RegisterRPC(ClientPlayImpact);
    }

    public void StartEngine()
    {
        // Does nothing if the engine is already running or no event path is set.
        if(engineInstance.isValid() || string.IsNullOrEmpty(engineSound))
        {
            return;
        }
        
        engineInstance = CreateAudioEvent(engineSound, true, true, true);
        engineInstance.start();
    }

    public void StopEngine()
    {
        if(engineInstance.isValid() == false)
        {
            return;
        }

        DestroyAudioEvent_TriggerCue(engineInstance);
        engineInstance.clearHandle();
    }

    public void SetVelocityHover(float velocity, float hoverValue)
    {
        if(engineInstance.isValid() == false)
        {
            return;
        }

        engineInstance.setParameterByName("VehicleSpeed", velocity);
        engineInstance.setParameterByName("VehicleHover", hoverValue);
    }

    public void PlayImpactOneShot(WobblySurface surface)
    {
        // Only the server starts impacts; other peers play them through ClientPlayImpact.
        if(networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        PlayImpactOneShot_Internal(surface);
        // The surface travels as a single byte, so WobblySurface values must fit in 0 to 255.
        networkObject.SendRPCUnreliable(RPC_CLIENT_PLAY_IMPACT, RPCRecievers.All, (byte)surface);
    }

    private void PlayImpactOneShot_Internal(WobblySurface surface)
    {
        if(string.IsNullOrEmpty(impactSound))
        {
            return;
        }

        PlayOneShot(impactSound, true, true, true, onCreated: (s) =>
        {
            // The surface value is set as the ImpactSurface parameter once the instance has been
            // created.
            s.setParameterByName("ImpactSurface", (byte)surface);
        });
    }

    private void OnDisable()
    {
        CleanUp();
    }

    private void CleanUp()
    {
        DestroyAudioEvent_Stop(engineInstance, FMOD.Studio.STOP_MODE.IMMEDIATE);
            
        // Clearing the handle lets StartEngine create a new instance after the component is
        // re-enabled.
        engineInstance.clearHandle();
    }

    private void ClientPlayImpact(HawkNetReader reader, HawkRPCInfo info)
    {
        WobblySurface surface = (WobblySurface)reader.ReadByte();
        PlayImpactOneShot_Internal(surface);
    }
}
