/*
 * A networked music player. The server decides whether it is on and which playlist index plays,
 * and shares both through buffered RPCs. Each peer creates, starts, sets parameters on and
 * releases an FMOD event instance through WobblySoundRoomManager. The playlist index travels as a
 * byte and is applied only inside [minPlaylistIndex, maxPlaylistIndex]. On/off packets carry a
 * timestep so older ones are dropped.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class HIFISystem : HawkNetworkBehaviour
{
    /// <summary>
    /// FMOD parameter that selects the track within the playlist event.
    /// </summary>
    const string MusicParamter = "MusicPlaylist";
    [SerializeField]
    [FMODUnity.EventRef]
    private string playlistSound = "event:/Objects/Objects_Mansion_Hifi_Playlist";
    [SerializeField]
    private SoundRoomData soundRoom;
    [SerializeField]
    private int maxPlaylistIndex = 20;
    [SerializeField]
    private int minPlaylistIndex = 0;
    [SerializeField]
    private int currentIndex = 0;
    [SerializeField]
    private bool bOn = false;
    [SerializeField]
    private bool bTriggerCue = false;
    [SerializeField]
    private BaseParticle onParticle;

    private byte RPC_CLIENT_SET_ON;
    private byte RPC_CLIENT_SET_PLAYLIST_INDEX;

    private FMOD.Studio.EventInstance instance;

    /// <summary>
    /// Timestep of the newest on/off packet applied on this peer.
    /// </summary>
    private ulong onTimestep;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // Each peer starts from the serialized bOn value, and buffered RPCs may then update it.
        SetOn_Internal(bOn);

    }
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn);
        RPC_CLIENT_SET_PLAYLIST_INDEX = networkObject.RegisterRPC(ClientSetPlayListIndex);
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        if(instance.isValid())
        {
            instance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            // The sound is cut immediately on destroy rather than faded out, then handed back to
            // the room manager.
            WobblySoundRoomManager.ReleaseInstance(soundRoom, instance);
        }
    }

    protected override void OnValidate()
    {
        base.OnValidate();
        // Editor validation keeps min no greater than max and currentIndex inside the range.
        if(minPlaylistIndex > maxPlaylistIndex)
        {
            minPlaylistIndex = maxPlaylistIndex;
        }
        if(currentIndex > maxPlaylistIndex)
        {
            currentIndex = maxPlaylistIndex;
        }
        else if (currentIndex < minPlaylistIndex)
        {
            currentIndex = minPlaylistIndex;
        }
    }
    
    public void NextMusic()
    {
        // Wraps forward: with min 0 and max 20, an index of 20 becomes 21, which is over max, so
        // it goes to 0.
        int nextIndex = currentIndex + 1;
        if(nextIndex > maxPlaylistIndex)
        {
            nextIndex = minPlaylistIndex;
        }
        SetPlaylistIndex(nextIndex);
    }
    public void PreviousMusic()
    {
        // Wraps backward: with min 0 and max 20, an index of 0 becomes -1, which is under min, so
        // it goes to 20.
        int nextIndex = currentIndex - 1;
        if (nextIndex < minPlaylistIndex)
        {
            nextIndex = maxPlaylistIndex;
        }
        SetPlaylistIndex(nextIndex);
    }

    private void SetPlaylistIndex(int index)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        // Reselecting the current index sends nothing.
        if(currentIndex == index)
        {
            return;
        }
        if(!IsIndexValid(index))
        {
            return;
        }
        // Sent to the server too, so its own currentIndex and sound parameter follow.
        networkObject.SendRPC(RPC_CLIENT_SET_PLAYLIST_INDEX, true, RPCRecievers.All, (byte)index);
    }
    private void SetPlaylistIndex_Internal(int index)
    {
        if (!IsIndexValid(index))
        {
            return;
        }

        currentIndex = index;
        // When the music is off, the index is only stored; SetOn_Internal applies it when it
        // creates the instance.
        if (instance.isValid())
        {
            instance.setParameterByName(MusicParamter, index);
        }
    }

    private bool IsIndexValid(int index)
    {
        if(index < minPlaylistIndex || index > maxPlaylistIndex)
        {
            // Every rejected index is logged with the current bounds.
            Debug.LogError("Playlist index is out of range " + index + " min: " + minPlaylistIndex + "  max: " + maxPlaylistIndex);
            return false;
        }
        return true;
    }

    public void ToggleOn()
    {
        // Only takes effect on the server, as SetOn checks.
        SetOn(!bOn);
    }
    public void SetOn(bool bOn)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        if (this.bOn == bOn)
        {
            return;
        }
        // The timestep lets receivers ignore any packet older than one they have already applied.
        networkObject.SendRPC(RPC_CLIENT_SET_ON, true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), bOn);
        SetOn_Internal(bOn);
    }
    private void SetOn_Internal(bool bOn)
    {
        this.bOn = bOn;
        if(bOn)
        {
            // An instance is created only if none exists, so repeated "on" calls do not stack
            // sounds.
            if(!instance.isValid())
            {
                instance = WobblySoundRoomManager.CreateInstance(soundRoom, playlistSound, 1.0f);
                instance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
                // The current index is set before start so the first track heard is the selected
                // one.
                instance.setParameterByName(MusicParamter, currentIndex);
                instance.start();
            }
            if (onParticle)
            {
                onParticle.Play();
            }
        }
        else
        {
            if(instance.isValid())
            {
                // With bTriggerCue the event is cued instead of stopped; the instance is released
                // in both cases.
                if (bTriggerCue)
                {
                    EventInstanceExtensions.triggerCue(instance);
                }
                else
                {
                    instance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                }
          
                WobblySoundRoomManager.ReleaseInstance(soundRoom, instance);
                // Clearing the handle makes isValid false, so the next "on" creates a fresh
                // instance.
                instance.clearHandle();
            }
            if (onParticle)
            {
                onParticle.Stop();
            }
        }
    }

  
    private void ClientSetPlayListIndex(HawkNetReader reader, HawkRPCInfo info)
    {
        // The byte is widened to int, and SetPlaylistIndex_Internal checks it against the range.
        int index = reader.ReadByte();
        SetPlaylistIndex_Internal(index);
    }
    private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
    {
        ulong timestep = reader.ReadUInt64();
        // For example, once 50 is applied, a packet stamped 49 is ignored.
        if (onTimestep >= timestep)
        {
            return;
        }
        onTimestep = timestep;
        SetOn_Internal(reader.ReadBoolean());
    }
}
