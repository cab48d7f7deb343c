/*
 * Tracks which TunnelTrigger volumes a networked object is inside and exposes whether it is in a
 * tunnel, the reverb flag and the tunnel id. The triggers call OnEnteredTunnel and OnExitedTunnel.
 * The first entry and the last exit change the state through SetIsInTunnel, which fires
 * onEnterTunnel or onExitTunnel. On the server it also sends the state to all clients through an
 * RPC.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class TunnelComponent : HawkNetworkSubBehaviour
{
    public HawkAction onEnterTunnel = new HawkAction();
    public HawkAction onExitTunnel = new HawkAction();

    private byte RPC_CLIENT_TUNNEL_STATE;
    
    /// <summary>
    /// Every trigger currently overlapped; only the transitions between empty and non-empty change
    /// the state.
    /// </summary>
    List<TunnelTrigger> tunnels = new List<TunnelTrigger>();
    
    private bool bInTunnel;
    private bool bUseReverb;
    private byte tunnelid;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_TUNNEL_STATE = networkObject.RegisterRPC(ClientTunnelState);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    private void OnDisable()
    {
        // Disabling leaves all tunnels and reports the exit.
        if (tunnels.Count > 0)
        {
            tunnels.Clear();
            SetIsInTunnel(false, false);
        }
    }

    /// <summary>
    /// Editor setup: fits a trigger box around the bounds of all renderers under the parent.
    /// </summary>
    private void Reset()
    {
        // Ensure that the layer of the gameobject is set to the tunnel layer
        gameObject.layer = LayerMask.NameToLayer("Tunnel");
        
        Transform parent = transform.parent;
        if (parent)
        {
            Renderer[] renderers = parent.GetComponentsInChildren<Renderer>();

            Bounds bounds = new Bounds();
            foreach (var renderer in renderers)
            {
                bounds.Encapsulate(renderer.bounds);
            }

            var boxCollider = gameObject.GetOrAddComponent<BoxCollider>();
            if (boxCollider)
            {
                boxCollider.center = bounds.center;
                boxCollider.size = bounds.size;
                boxCollider.isTrigger = true;
            }
        }
        else
        {
            Debug.LogError("Tunnel Component doesn't have a parent so we cannot auto generate collider");
        }
    }

    public void OnEnteredTunnel(TunnelTrigger tunnel)
    {
        tunnels.Add(tunnel);

        // Only the first trigger sets the reverb and id. For example, entering A, then B, then
        // leaving A keeps A's id until B is also left.
        if (tunnels.Count == 1)
        {
            SetIsInTunnel(true, tunnel.IsUseReverb(), tunnel.GetTunnelID());
        }
    }

    public void OnExitedTunnel(TunnelTrigger tunnel)
    {
        tunnels.RemoveSwapBack(tunnel);
        
        if (tunnels.Count == 0)
        {
            // On exit the id falls back to its default of 0.
            SetIsInTunnel(false, tunnel.IsUseReverb());
        }
    }

    private void SetIsInTunnel(bool bInTunnel, bool bUseReverb, byte tunnelid = 0)
    {
        this.bInTunnel = bInTunnel;
        this.bUseReverb = bUseReverb;
        this.tunnelid = tunnelid;
        
        if (networkObject != null && networkObject.IsServer())
        {
            // The read order in ClientTunnelState must match these arguments: two booleans, then a
            // byte.
            networkObject.SendRPC(RPC_CLIENT_TUNNEL_STATE, true, RPCRecievers.All, bInTunnel, bUseReverb, tunnelid);
        }

        if (bInTunnel)
        {
            onEnterTunnel?.Invoke();
        }
        else
        {
            onExitTunnel?.Invoke();
        }
    }

    private void ClientTunnelState(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server has already applied the state locally, so it ignores its own broadcast.
        if (networkObject.IsServer())
        {
            return;
        }
        
        SetIsInTunnel(reader.ReadBoolean(), reader.ReadBoolean(), reader.ReadByte());
    }
    
    public bool IsInTunnel()
    {
        return bInTunnel;
    }

    public bool IsUseReverb()
    {
        return bUseReverb;
    }
    
    public byte GetTunnelID()
    {
        return tunnelid;
    }
}
