using FMODUnity;
using HawkNetworking;
using UMod;
using UnityEngine;

/// <summary>
/// A networked carryable object whose pickup, placement and visibility changes start on the server
/// and reach clients through registered RPCs. RegisterRPCs must run before the public methods,
/// because they send with the ids it stores. Each public method returns early unless a network
/// object exists and this instance is the server. Receivers play the configured one-shot sound at
/// the object's position for pickup and placement.
/// </summary>
public class NPCNavigationObject_PickupPlaced : StaticObject
{
    [SerializeField]
    [EventRef]
    private string pickupSound = "event:/Objects/IceCreamJob/Objects_IceCreamJob_NPC_PickUpBox";
    [SerializeField]
    [EventRef]
    private string placedSound = "event:/Objects/IceCreamJob/Objects_IceCreamJob_NPC_PutDownBox";

    private byte RPC_CLIENT_ON_PLACED;
    private byte RPC_CLIENT_ON_PICKUP;
    private byte RPC_CLIENT_SET_ACTIVE;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ON_PLACED = networkObject.RegisterRPC(ClientOnPlaced);
        RPC_CLIENT_ON_PICKUP = networkObject.RegisterRPC(ClientOnPickup);
        RPC_CLIENT_SET_ACTIVE = networkObject.RegisterRPC(ClientSetActive);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    public void OnPickedup()
    {
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_ON_PICKUP, RPCRecievers.All);
    }

    public void OnPlaced()
    {
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_ON_PLACED, RPCRecievers.All);
    }

    public void SetActive(bool bActive, bool bReplicate, bool bBuffered)
    {
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        // With bReplicate false, only the server's own object changes. The buffered branch passes
        // an extra true and targets OthersBuffered, while the other branch targets Others.
        if (bReplicate)
        {
            if (bBuffered)
            {
                networkObject.SendRPC(RPC_CLIENT_SET_ACTIVE, true, RPCRecievers.OthersBuffered, bActive);
            }
            else
            {
                networkObject.SendRPC(RPC_CLIENT_SET_ACTIVE, RPCRecievers.Others, bActive);
            }
        }

        // The server applies the state directly, since it sends only to others and ClientSetActive
        // ignores the message on the server.
        gameObject.SetActive(bActive);
    }

    private void ClientSetActive(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        bool bActive = reader.ReadBoolean();
        gameObject.SetActive(bActive);
    }

    private void ClientOnPickup(HawkNetReader reader, HawkRPCInfo info)
    {
        // An empty event path turns the sound off without any other effect.
        if (string.IsNullOrEmpty(pickupSound) == false)
        {
            RuntimeManager.PlayOneShot(pickupSound, transform.position);
        }
    }

    private void ClientOnPlaced(HawkNetReader reader, HawkRPCInfo info)
    {
        if (string.IsNullOrEmpty(placedSound) == false)
        {
            RuntimeManager.PlayOneShot(placedSound, transform.position);
        }
    }
}
