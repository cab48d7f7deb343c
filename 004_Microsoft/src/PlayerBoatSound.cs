/*
 * Plays a boat's FMOD engine loop and its impact one-shots, building on PlayerVehicleSound.
 * NetworkStart looks up the speed parameter ID once. TurnEngineOn then creates and starts a single
 * engine instance, SetCurrentSpeedMPH feeds that instance, and TurnEngineOff or OnDisable releases
 * it. Impacts start on the server: it plays the impact locally, then sends the surface as one byte
 * over an unreliable RPC, and ClientPlayImpact plays the same one-shot. RegisterRPCs must run
 * before any impact so the RPC id is assigned.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerBoatSound : PlayerVehicleSound
{
    [Header("Events")]
    [EventRef]
    [SerializeField]
    private string vehicleEngineEvent = "event:/Vehicles/Engine_Motorboat";

    [EventRef]
    [SerializeField]
    private string vehicleImpactEvent = "event:/Impacts/Impacts_Boat_Small";

    /// <summary>
    /// RPC id returned by RegisterRPC, used to route impact messages to ClientPlayImpact.
    /// </summary>
    private byte RPC_CLIENT_PLAY_IMPACT;

    /// <summary>
    /// An invalid handle means no engine is playing. The on, off and speed methods all check
    /// validity, so repeated calls do nothing.
    /// </summary>
    private FMOD.Studio.EventInstance e_VehicleEngine;

    private PARAMETER_ID p_VehicleEngine_VehicleSpeed;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_IMPACT = networkObject.RegisterRPC(ClientPlayImpact);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        PARAMETER_DESCRIPTION vehicleSpeedParameterDescription;
        // Resolving the ID once lets each speed update call setParameterByID instead of looking
        // the parameter up by name.
        RuntimeManager.GetEventDescription(vehicleEngineEvent).getParameterDescriptionByName("VehicleBoatSpeed", out vehicleSpeedParameterDescription);
        p_VehicleEngine_VehicleSpeed = vehicleSpeedParameterDescription.id;

        SetVehicleWaterImpactOn(VehicleWaterEnterExitSound.Enter);
        SetIsBoat(true);
    }

    public void TurnEngineOn()
    {
        // Stops a second engine instance from being created while one already exists.
        if (e_VehicleEngine.isValid())
        {
            return;
        }

        e_VehicleEngine = CreateAudioEvent(vehicleEngineEvent, true, true, true);

        if (e_VehicleEngine.isValid())
        {
            // Speed starts at zero so the loop begins from a stopped state before
            // SetCurrentSpeedMPH updates it.
            e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleSpeed, 0.0f);
            e_VehicleEngine.start();
        }
    }

    public void PlayImpactOneShot(WobblySurface surface)
    {
        // Only the server starts impacts; clients hear them through ClientPlayImpact.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        PlayImpactOneShot_Internal(surface);

        // The surface travels as a byte, so WobblySurface values must fit in 0–255.
        // ClientPlayImpact reads the same byte back.
        networkObject.SendRPCUnreliable(RPC_CLIENT_PLAY_IMPACT, RPCRecievers.All, (byte)surface);
    }

    private void PlayImpactOneShot_Internal(WobblySurface surface)
    {
        if (string.IsNullOrEmpty(vehicleImpactEvent))
        {
            return;
        }

        // The callback sets ImpactSurface on the new instance so the event can vary by surface.
        PlayOneShot(vehicleImpactEvent, true, true, true, delegate (EventInstance x)
        {
            x.setParameterByName("ImpactSurface", (byte)surface, ignoreseekspeed: false);
        });
    }

    public void TurnEngineOff()
    {
        if (!e_VehicleEngine.isValid())
        {
            return;
        }

        // This releases the engine through a cue, unlike Cleanup's immediate stop. Clearing the
        // handle makes isValid false, so TurnEngineOn can create a fresh instance later.
        DestroyAudioEvent_TriggerCue(e_VehicleEngine);
        e_VehicleEngine.clearHandle();
    }

    public void SetCurrentSpeedMPH(float mph)
    {
        if (!e_VehicleEngine.isValid())
        {
            return;
        }

        e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleSpeed, mph);
    }

    private void Cleanup()
    {
        // Stops the engine at once without a validity check, whether or not the engine was on.
        DestroyAudioEvent_Stop(e_VehicleEngine, STOP_MODE.IMMEDIATE);
        e_VehicleEngine.clearHandle();
    }

    private void OnDisable()
    {
        Cleanup();
    }

    private void ClientPlayImpact(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads back the single byte written by PlayImpactOneShot.
        WobblySurface surface = (WobblySurface)reader.ReadByte();
        PlayImpactOneShot_Internal(surface);
    }
}
