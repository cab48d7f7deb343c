/*
 * A laser barrier that reports colliders crossing it and can be switched on or off across the
 * network. While on, a non-trigger collider entering its trigger sends an alert RPC to the server,
 * at most once per half second on each peer, and the server raises onAlerted. The server switches
 * the state by broadcasting it to all peers, which toggle the on and off object sets.
 */
using System;
using UnityEngine;
using HawkNetworking;
using UnityEngine.Events;

public class BankLazer : HawkNetworkBehaviour
{
    public Action<BankLazer> onAlerted;
    
    private byte RPC_CLIENT_ON_ALERTED;
    private byte RPC_CLIENT_SET_ON;
    
    /// <summary>
    /// Starting state, applied to the object sets in NetworkStart; later changes arrive only
    /// through ClientSetOn.
    /// </summary>
    [SerializeField] private bool bOn = true;
    [SerializeField] private GameObject[] onGameObjects;
    [SerializeField] private GameObject[] offGameObjects;
    [SerializeField] private ColliderTriggerEvent triggerEvent;

    /// <summary>
    /// Holds the Time.time of the last alert sent, not an elapsed duration.
    /// </summary>
    private float timeSinceAlerted;
    
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_ON_ALERTED = networkObject.RegisterRPC(ClientOnAlerted, RPCValidateMask.None);
        RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn, RPCValidateMask.None);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        triggerEvent.onTriggerEnter.AddListener(OnColliderTriggerEnter);
        
        SetOn_Internal(bOn);
    }

    private void OnColliderTriggerEnter(ColliderTriggerEvent arg0, Collider collider)
    {
        if (false == bOn)
        {
            return;
        }

        if (collider.isTrigger)
        {
            return;
        }
        
        if (networkObject == null)
        {
            return;
        }

        // Throttle: with entries at 10.0s, 10.3s and 10.6s, only the first and third send an
        // alert.
        if (Time.time - timeSinceAlerted > 0.5f)
        {
            timeSinceAlerted = Time.time;
            networkObject.SendRPC(RPC_CLIENT_ON_ALERTED, RPCRecievers.Server);
        }
    }

    public void ServerSetOn(bool bOn)
    {
        // Compared against this peer's current state, so a request that matches it sends nothing.
        if (this.bOn == bOn)
        {
            return;
        }

        if (networkObject == null)
        {
            return;
        }

        if (false == networkObject.IsServer())
        {
            return;
        }

        // The state changes when the RPC is received through ClientSetOn, not directly in this
        // method.
        networkObject.SendRPC(RPC_CLIENT_SET_ON, true, RPCRecievers.All, bOn);
    }

    private void SetOn_Internal(bool bOn)
    {
        this.bOn = bOn;

        if (onGameObjects != null)
        {
            foreach (var obj in onGameObjects)
            {
                obj.SetActive(bOn);
            }
        }
        
        if (offGameObjects != null)
        {
            foreach (var obj in offGameObjects)
            {
                obj.SetActive(!bOn);
            }
        }
    }
    
    private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
    {
        var bOn = reader.ReadBoolean();
        SetOn_Internal(bOn);
    }
    
    private void ClientOnAlerted(HawkNetReader reader, HawkRPCInfo info)
    {
        onAlerted?.Invoke(this);
    }
}
