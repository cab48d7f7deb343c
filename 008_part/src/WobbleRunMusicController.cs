using FMODUnity;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// The wobble run's music: the server moves it on to the music of each stage of the run (intro,
/// game, complete) and every peer plays that stage's music, set as the event's "Mode" parameter.
/// </summary>
public class WobbleRunMusicController : HawkNetworkBehaviour
{
    public enum WobbleRunMusicMode : byte
    {
        None,
        Intro,
        Game,
        Complete
    }

    private const string ModeParameter = "Mode";

    [SerializeField]
    private StudioEventEmitter musicEmitter;

    private byte RPC_CLIENT_SET_MODE;
    private WobbleRunMusicMode musicMode = WobbleRunMusicMode.None;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_MODE = networkObject.RegisterRPC(ClientSetMode, RPCValidateMask.Server);
    }

    /// <summary>
    /// Server: the run has reached this stage; every peer switches to its music.
    /// </summary>
    public void ServerModeComplete(WobbleRunMusicMode musicMode)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        SetMode_Internal(musicMode);
        networkObject.SendRPC(RPC_CLIENT_SET_MODE, true, RPCRecievers.OthersBuffered, (byte)musicMode);
    }

    private void ClientSetMode(HawkNetReader reader, HawkRPCInfo info)
    {
        SetMode_Internal((WobbleRunMusicMode)reader.ReadByte());
    }

    private void SetMode_Internal(WobbleRunMusicMode musicMode)
    {
        this.musicMode = musicMode;
        if (!musicEmitter)
        {
            return;
        }

        if (!musicEmitter.IsPlaying())
        {
            musicEmitter.Play();
        }

        FMOD.Studio.EventInstance instance = musicEmitter.EventInstance;
        if (instance.isValid())
        {
            instance.setParameterByName(ModeParameter, (float)musicMode);
        }
    }
}
