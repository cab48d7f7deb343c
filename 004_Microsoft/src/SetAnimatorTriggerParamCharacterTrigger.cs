/*
 * Plays an animator trigger on every peer the first time a player character enters a collider
 * trigger. Only the server listens to the trigger, and it sends an RPC to all receivers. Each
 * receiver sets the named animator trigger if the host sent the RPC. bServerTriggered is never
 * reset, so this fires once per instance.
 */
using HawkNetworking;
using UnityEngine;

public class SetAnimatorTriggerParamCharacterTrigger : HawkNetworkSubBehaviour
{
    [SerializeField]
    private ColliderTriggerEvent colliderTrigger;
    [SerializeField]
    private Animator animator;
    [SerializeField]
    private string triggerName;

    private bool bServerTriggered;
    private byte RPC_CLIENT_TRIGGER;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // The registered id is kept for SendRPC in ServerTrigger.
        RPC_CLIENT_TRIGGER = networkObject.RegisterRPC(ClientTrigger);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        if (networkObject.IsServer()) colliderTrigger.onTriggerEnter.AddListener(OnColliderTriggerEntered);
    }

    private void OnColliderTriggerEntered(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if (bServerTriggered)
            return;

        if (collider.GetComponentElseParent<PlayerCharacter>())
        {
            ServerTrigger();
        }
    }

    private void ServerTrigger()
    {
        if (networkObject == null || !networkObject.IsServer()) return;

        bServerTriggered = true;
        networkObject.SendRPC(RPC_CLIENT_TRIGGER, true, RPCRecievers.All);
    }

    private void ClientTrigger(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
            return;

        if (animator)
        {
            animator.SetTrigger(triggerName);
        }
    }
}
