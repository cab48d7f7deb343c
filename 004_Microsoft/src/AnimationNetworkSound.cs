/*
 * Replicates AnimationSound over the network. On the server, each local play or stop of a named
 * sound also sends the name to the other peers, whose handlers accept only the host and repeat it
 * through PlaySound or StopSound. On a client those calls reach the hooks again, but IsServer is
 * false there, so nothing is re-sent. RPC ids come from RegisterRPCs and the network object from
 * NetworkStart; before NetworkStart, sounds play only locally.
 */
using HawkNetworking;
using UMod.Interface.Extension;
using UnityEngine;

public class AnimationNetworkSound : AnimationSound, IHawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_PLAY_SOUND;
    private byte RPC_CLIENT_STOP_SOUND;

    private HawkNetworkObject networkObject;
    
    public void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_PLAY_SOUND = networkObject.RegisterRPC(ClientPlaySound, RPCValidateMask.Server);
        RPC_CLIENT_STOP_SOUND = networkObject.RegisterRPC(ClientStopSound, RPCValidateMask.Server);
    }
    
    public void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    public void NetworkPost(HawkNetworkObject networkObject)
    {
        
    }
    
    protected override void OnPlaySound(string soundName)
    {
        base.OnPlaySound(soundName);
        
        if (networkObject && networkObject.IsServer() && enabled)
        {
            networkObject.SendRPC(RPC_CLIENT_PLAY_SOUND, HawkNetworking.RPCRecievers.Others, soundName);
        }
    }
    
    protected override void OnStopSound(string soundName)
    {
        base.OnStopSound(soundName);
        
        if (networkObject && networkObject.IsServer() && enabled)
        {
            networkObject.SendRPC(RPC_CLIENT_STOP_SOUND, HawkNetworking.RPCRecievers.Others, soundName);
        }
    }
    
    private void ClientPlaySound(HawkNetReader reader, HawkRPCInfo info)
    {
        // The sender check runs before reading, so a non-host message's payload is never read.
        if (!info.sender.IsHost)
        {
            return;
        }
        
        PlaySound(reader.ReadString());
    }
    
    private void ClientStopSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }
        
        StopSound(reader.ReadString());
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }
}
