/*
 * Plays a scare animation on every peer when a player character enters a trigger volume. Each peer
 * listens to the trigger, sets a busy flag and broadcasts the trigger RPC. The RPC handler acts
 * only on calls sent by the host. An animator event clears the flag and records the time, so the
 * next trigger waits until more than 0.5 s after the animation ends.
 */
using UnityEngine;
using HawkNetworking;

public class HauntedCaveCardboardMonster : HawkNetworkBehaviour
{
    [SerializeField]
    private ColliderTriggerEvent colliderTrigger;
    [SerializeField]
    private Animator animator;
    [SerializeField]
    private string triggerName;

    /// <summary>
    /// Time.time when the last animation finished; it starts at 0, so triggers in the first 0.5 s
    /// of play are also ignored.
    /// </summary>
    private float timeSinceAnimationFinished;
    private bool bAnimationPlaying;

    private byte RPC_CLIENT_TRIGGER;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_TRIGGER = networkObject.RegisterRPC(ClientTrigger);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        colliderTrigger.onTriggerEnter.AddListener(OnColliderTriggerEnter);
    }

    // called from animator
    public void AnimationEvent_AnimationFinished()
    {
        timeSinceAnimationFinished = Time.time;
        bAnimationPlaying = false;
    }

    private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // Example: the animation finished at 10.0 and a player enters at 10.3; since 0.3 <= 0.5,
        // the entry is ignored.
        if (bAnimationPlaying || Time.time - timeSinceAnimationFinished <= 0.5f)
        {
            return;
        }

        var pc = collider.GetComponentElseParent<PlayerCharacter>();
        if (pc)
        {
            bAnimationPlaying = true;
            networkObject.SendRPC(RPC_CLIENT_TRIGGER, RPCRecievers.All);
        }
    }

    private void ClientTrigger(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only a host-sent trigger plays the animation, so peers that broadcast the same entry
        // themselves are ignored.
        if (!info.sender.IsHost)
        {
            return;
        }
        bAnimationPlaying = true;
        if (animator)
        {
            animator.SetTrigger(triggerName);
        }
    }
}
