/*
 * When a player character enters the trigger collider, this object sends an RPC to that player's
 * owning connection, at most once per connection, as tracked in sentConnections. The client that
 * receives it plays the FMOD event a single time, guarded by bTriggered. If b3D is set, the sound
 * plays at the override transform, or at this object's own transform when none is given; otherwise
 * it plays without a position. RegisterRPCs sets the RPC id and NetworkStart picks the position
 * transform.
 */
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Single sound trigger that a player will hear once they enter it
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(HawkNetworkBehaviour))]
public class WobblySoundSingleTrigger : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_TRIGGER;

    [SerializeField]
    [EventRef]
    private string sound;

    [SerializeField]
    private bool b3D;
    
    [SerializeField]
    private Transform overrideTransform;

    /// <summary>
    /// Hides the inherited transform; it is assigned in NetworkStart and read by ClientTrigger for
    /// 3D playback.
    /// </summary>
    private Transform transform;
    private bool bTriggered;

    private List<HawkConnection> sentConnections = new List<HawkConnection>();

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_TRIGGER = networkObject.RegisterRPC(ClientTrigger);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        if (overrideTransform)
        {
            transform = overrideTransform;
        }
        else
        {
            transform = gameObject.transform;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (networkObject == null) return;
        PlayerCharacter player = other.GetComponentInParent<PlayerCharacter>();
        // The owner is recorded before sending, so that owner's later entries send nothing.
        if (player && player.networkObject != null && networkObject != null && !sentConnections.Contains(player.networkObject.GetOwner()))
        {
            // send rpc to the player
            sentConnections.Add(player.networkObject.GetOwner());
            networkObject.SendRPC(RPC_CLIENT_TRIGGER, player.networkObject.GetOwner());
        }
    }

    private void ClientTrigger(HawkNetReader reader, HawkRPCInfo info)
    {
        // Even if several RPCs arrive, this client plays the sound only once.
        if (bTriggered)
        {
            return;
        }

        bTriggered = true;

        if (b3D)
        {
            RuntimeManager.PlayOneShot(sound, transform.position);
        }
        else
        {
            RuntimeManager.PlayOneShot(sound);
        }
    }
}
