/*
 * Adds network replication to AnimationParticle. When the server plays or stops a named particle,
 * the overridden hooks send that name to the other peers, whose handlers repeat it through
 * PlayParticle or StopParticle. Those calls reach the hooks again on a client, but IsServer is
 * false there, so nothing is sent back out. RegisterRPCs must assign the RPC ids before any send,
 * and until NetworkStart stores the network object, particles play only locally.
 */
using UMod.Interface.Extension;
using UnityEngine;

public class AnimationNetworkParticle : AnimationParticle, HawkNetworking.IHawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_PLAY_PARTICLE;
    private byte RPC_CLIENT_STOP_PARTICLE;

    private HawkNetworking.HawkNetworkObject networkObject;
    
    public void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        RPC_CLIENT_PLAY_PARTICLE = networkObject.RegisterRPC(ClientPlayParticle, HawkNetworking.RPCValidateMask.Server);
        RPC_CLIENT_STOP_PARTICLE = networkObject.RegisterRPC(ClientStopParticle, HawkNetworking.RPCValidateMask.Server);
    }
    
    public void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    public void NetworkPost(HawkNetworking.HawkNetworkObject networkObject)
    {
        
    }
    
    protected override void OnPlayParticle(string particleName)
    {
        base.OnPlayParticle(particleName);
        
        if (networkObject && networkObject.IsServer() && enabled)
        {
            networkObject.SendRPC(RPC_CLIENT_PLAY_PARTICLE, HawkNetworking.RPCRecievers.Others, particleName);
        }
    }
    
    protected override void OnStopParticle(string particleName)
    {
        base.OnStopParticle(particleName);
        
        // StopParticle in the base class has no enabled check, so this condition is what keeps a
        // disabled component from broadcasting stops.
        if (networkObject && networkObject.IsServer() && enabled)
        {
            networkObject.SendRPC(RPC_CLIENT_STOP_PARTICLE, HawkNetworking.RPCRecievers.Others, particleName);
        }
    }
    
    private void ClientPlayParticle(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        // Messages from any sender other than the host are dropped before the name is read.
        if (!info.sender.IsHost)
        {
            return;
        }
        
        PlayParticle(reader.ReadString());
    }
    
    private void ClientStopParticle(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }
        
        StopParticle(reader.ReadString());
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }
}
