/*
 * Drives a weather diorama dome whose mode is chosen on the server and mirrored to clients by RPC.
 * Each mode change sets the animator's DomeIndex and sets a parameter on the positional FMOD event
 * instance created at network start. It also plays a one-shot change sound. The four parameterless
 * ServerSetDomeMode_ methods each wrap ServerSetDomeMode with a fixed mode.
 */
using HawkNetworking;
using FMODUnity;
using UnityEngine;

public class WeatherResearchWeatherDome : HawkNetworkBehaviour
{
    public enum WeatherDomeMode : byte
    {
        None = 0,
        Snow = 1,
        Storm = 2,
        Heat = 3,
    }

    /// <summary>
    /// Placeholder id until RegisterRPCs replaces it with the registered one.
    /// </summary>
    private byte RPC_CLIENT_SET_DOME_MODE = byte.MaxValue;

    [SerializeField]
    private Animator animator;

    [SerializeField]
    [EventRef]
    private string sound;
    [SerializeField]
    [EventRef]
    private string changeWeatherSound = "event:/Objects/WeatherStation/Objects_Weather_WeatherDiorama_Changing";
    [SerializeField]
    private SoundRoomData soundRoom;

    private WeatherDomeMode currentMode = WeatherDomeMode.None;

    private FMOD.Studio.EventInstance instance;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // Only the server is accepted as the sender of this RPC.
        RPC_CLIENT_SET_DOME_MODE = networkObject.RegisterRPC(ClientSetDomeMode, RPCValidateMask.Server);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (!string.IsNullOrEmpty(sound))
        {
            instance = WobblySoundRoomManager.CreateInstance(soundRoom, sound);
            instance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
            instance.start();
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Stops and releases the event only if NetworkStart created one.
        if (instance.isValid())
        {
            instance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, instance);
        }
    }

    public void ServerSetDomeMode_None()
    {
        ServerSetDomeMode(WeatherDomeMode.None);
    }

    public void ServerSetDomeMode_Snow()
    {
        ServerSetDomeMode(WeatherDomeMode.Snow);
    }

    public void ServerSetDomeMode_Storm()
    {
        ServerSetDomeMode(WeatherDomeMode.Storm);
    }

    public void ServerSetDomeMode_Heat()
    {
        ServerSetDomeMode(WeatherDomeMode.Heat);
    }

    /// <summary>
    /// The unchanged-mode check runs before the server check, so repeating the current mode sends
    /// nothing. Otherwise the server broadcasts the mode byte and applies the change locally.
    /// </summary>
    public void ServerSetDomeMode(WeatherDomeMode domeMode)
    {
        if (currentMode == domeMode)
        {
            return;
        }

        if(!IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_DOME_MODE, true, RPCRecievers.All, (byte)domeMode);
        
        SetDomeMode_Internal(domeMode);
    }

    private void SetDomeMode_Internal(WeatherDomeMode domeMode)
    {
        currentMode = domeMode;

        if(animator)
        {
            // The animator and FMOD both receive the enum's byte value; for example, Storm becomes
            // 2.
            animator.SetInteger("DomeIndex", (byte)domeMode);
        }

        if(instance.isValid())
        {
            instance.setParameterByName("WeatherDome_Weather", (byte)domeMode);
        }

        if (!string.IsNullOrEmpty(changeWeatherSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, changeWeatherSound, transform.position);
        }
    }

    private void ClientSetDomeMode(HawkNetReader reader, HawkRPCInfo info)
    {
        // The byte is cast straight to the enum, matching the single byte the server sends.
        currentMode = (WeatherDomeMode)reader.ReadByte();

        SetDomeMode_Internal(currentMode);
    }
}
