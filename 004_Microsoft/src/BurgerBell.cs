/*
 * Plays the order bell at this object's position. When the server plays it with bServerReplicate
 * set, it sends an RPC to the other peers, which play the bell locally without passing it on.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class BurgerBell : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_BURGER_BELL;

    [SerializeField, EventRef]
    private string bellSound = "event:/Objects/BurgerJob/Objects_BurgerJob_OrderBell";

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_BURGER_BELL = networkObject.RegisterRPC(ClientBurgerBell);
    }
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }
    public void PlayBurgerBell(bool bServerReplicate=false)
    {
        RuntimeManager.PlayOneShot(bellSound, transform.position);
        if((networkObject != null && networkObject.IsServer()) && bServerReplicate)
        {
            networkObject.SendRPC(RPC_CLIENT_BURGER_BELL, RPCRecievers.Others);
        }
    }
    private void ClientBurgerBell(HawkNetReader reader, HawkRPCInfo info)
    {
        // Keeps the server from replaying its own bell.
        if (networkObject.IsServer()) return;
        PlayBurgerBell();
    }
}
