/*
 * Lets the server start a pipe's "Running" animation on every client. ServerPlayAnimation does
 * nothing off the server, and otherwise sends an RPC whose handler plays that state on this
 * object's Animator, if one exists.
 */
using HawkNetworking;
using UnityEngine;

public class WeatherMachinePipe : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_PLAY_ANIMATION;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_ANIMATION = networkObject.RegisterRPC(ClientPlayAnimation, (RPCValidateMask)1);
    }

    public void ServerPlayAnimation()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_PLAY_ANIMATION, RPCRecievers.All);
    }

    private void ClientPlayAnimation(HawkNetReader reader, HawkRPCInfo info)
    {
        Animator animator = GetComponent<Animator>();
        if (animator)
        {
            animator.Play("Running");
        }
    }
}
