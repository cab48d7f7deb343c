/*
 * Elevator with a broken button and a working button, both handled on the server. The broken
 * button plays the tBroken trigger on every peer and stays off until an animation event turns it
 * back on. The working button sets bWorking, turns both buttons off and blocks any further broken
 * presses. The working state is sent buffered so players who join later get it; the broken trigger
 * is not.
 */
using HawkNetworking;
using UnityEngine;

public class BrokenElevator : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_TRIGGER_BROKEN;
    private byte RPC_CLIENT_TRIGGER_WORKING;

    [SerializeField]
    private TouchButtonSet brokenButton;
    [SerializeField]
    private TouchButtonSet workingButton;
    [SerializeField]
    private Animator animator;
    private bool bTriggeredWorking;
    private bool bTriggeredBroken;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_TRIGGER_BROKEN=networkObject.RegisterRPC(ClientTriggerBroken, RPCValidateMask.Server);
        RPC_CLIENT_TRIGGER_WORKING=networkObject.RegisterRPC(ClientTriggerWorking, RPCValidateMask.Server);
    }
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // Listeners exist only on the server; clients learn the results through the RPCs.
        if(networkObject.IsServer())
        {
            brokenButton.onButtonPressed.AddListener(OnBrokenButtonPressed);
            workingButton.onButtonPressed.AddListener(OnWorkingButtonPressed);
        }
    }
    /// <summary>
    /// Called from the broken animation; resetting bTriggeredBroken lets the next press through.
    /// </summary>
    private void AnimationEvent_ServerEnableBrokenButton()
    {
        if(!bTriggeredWorking && networkObject !=null && networkObject.IsServer())
        {
            brokenButton.SetOn(true, true, true);
            bTriggeredBroken = false;
        }
    }
    private void OnWorkingButtonPressed()
    {
        if (bTriggeredWorking) { return; }
        brokenButton.SetOn(false, true, true);
        workingButton.SetOn(false, true, true);
        networkObject.SendRPC(RPC_CLIENT_TRIGGER_WORKING, true, RPCRecievers.AllBuffered);
    }
    private void OnBrokenButtonPressed()
    {
        if (bTriggeredWorking) { return; }
        // Blocks a second trigger while the broken animation is playing.
        if(bTriggeredBroken) { return; }
        bTriggeredBroken = true;
        networkObject.SendRPC(RPC_CLIENT_TRIGGER_BROKEN, RPCRecievers.All);
    }
    private void ClientTriggerWorking(HawkNetReader reader, HawkRPCInfo info)
    {
        bTriggeredWorking = true;
        if(animator)
        {
            animator.SetBool("bWorking", true);
        }
    }
    private void ClientTriggerBroken(HawkNetReader reader, HawkRPCInfo info)
    {
        // Set on clients too and, since the RPC goes to All, again on the server.
        bTriggeredBroken = true;
        if (brokenButton)
        {
            brokenButton.SetOn(false, true, true);
        }
        if (animator)
        {
            animator.SetTrigger("tBroken");
        }
    }
}
