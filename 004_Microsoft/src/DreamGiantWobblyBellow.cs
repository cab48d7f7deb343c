/*
 * Makes a giant animated figure bellow repeatedly while the linked dream event reports that a
 * player is near. Changes in nearness start or stop a server-only loop that sends the bellow RPC
 * to all receivers at once and then every triggerBellowSeconds. Each receiver sets the animator
 * trigger. NetworkStart applies the current nearness immediately, so starting while already near
 * is not missed.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;

public class DreamGiantWobblyBellow : HawkNetworkSubBehaviour
{
    [SerializeField] private float triggerBellowSeconds = 12.0f;

    [SerializeField] private DreamStrangeEvent dreamStrange;
    [SerializeField] private Animator animator;

    private Coroutine serverUpdateCoroutine;

    private byte RPC_CLIENT_TRIGGER_BELLOW;
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // Registered with a server validation mask, matching the server-only loop that sends it.
        RPC_CLIENT_TRIGGER_BELLOW = networkObject.RegisterRPC(ClientTriggerBellow, RPCValidateMask.Server);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        dreamStrange.onNearByChanged += OnNearByChanged;
        OnNearByChanged(dreamStrange.IsNearBy());
    }

    private void OnNearByChanged(bool bNearBy)
    {
        if(!bNearBy)
        {
            // Clearing the trigger keeps a bellow that is queued but not yet played from firing
            // after nearness ends.
            if(animator)
                animator.ResetTrigger("tBellow");

            if (serverUpdateCoroutine != null)
            {
                StopCoroutine(serverUpdateCoroutine);
                serverUpdateCoroutine = null;
            }
        }
        else
        {
            // Clients never run the loop; they only react to the RPC.
            if(serverUpdateCoroutine == null && networkObject.IsServer())
                serverUpdateCoroutine = StartCoroutine(ServerBellowUpdate());
        }
    }

    private IEnumerator ServerBellowUpdate()
    {
        networkObject.SendRPC(RPC_CLIENT_TRIGGER_BELLOW, RPCRecievers.All);
        // One WaitForSeconds is reused; with 12 seconds, bellows fire at 0, 12, 24 seconds after
        // nearness begins.
        WaitForSeconds waitForSeconds = new WaitForSeconds(triggerBellowSeconds);
        while (true)
        {
            yield return waitForSeconds;
            networkObject.SendRPC(RPC_CLIENT_TRIGGER_BELLOW, RPCRecievers.All);
        }
    }

    private void ClientTriggerBellow(HawkNetReader reader, HawkRPCInfo info)
    {
        if (animator)
            animator.SetTrigger("tBellow");
    }
}
