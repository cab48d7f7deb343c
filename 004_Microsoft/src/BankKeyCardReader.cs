/*
 * A card reader that unlocks when an object spawned from the card asset enters its trigger. The
 * card is vanished and an RPC to all peers sets the unlocked flag, plays the animation and raises
 * onUnlocked once per peer.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using HawkNetworking;
using UnityEngine.Events;

public class BankKeyCardReader : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_UNLOCKED;

    /// <summary>
    /// Raised locally on each peer when the unlock RPC first arrives, not only on the server.
    /// </summary>
    public Action<BankKeyCardReader> onUnlocked;
    
    [SerializeField] private ColliderTriggerEvent triggerEvent;
    [SerializeField] private AssetReference cardPrefab;
    [SerializeField] private Animator animator;

    private bool bUnlocked;
    
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_UNLOCKED = networkObject.RegisterRPC(ClientUnlocked, RPCValidateMask.None);
    }
    
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        triggerEvent.onTriggerEnter.AddListener(OnColliderTriggerEnter);
    }

    private void OnColliderTriggerEnter(ColliderTriggerEvent arg0, Collider collider)
    {
        if (bUnlocked)
        {
            return;
        }

        if (networkObject == null)
        {
            return;
        }

        var networkBehaviour = collider.GetComponentInParent<HawkNetworkBehaviour>();
        // Cards are matched by comparing their raw asset id with the AssetGUID of the card prefab
        // reference.
        if (networkBehaviour && networkBehaviour.GetAssetIdRaw() == cardPrefab.AssetGUID)
        {
            networkObject.SendRPC(RPC_CLIENT_UNLOCKED, true, RPCRecievers.All);
            VanishComponent.VanishAndDestroy(networkBehaviour.gameObject);
        }
    }

    private void ClientUnlocked(HawkNetReader reader, HawkRPCInfo info)
    {
        // Several peers may detect the card and each send the RPC; this guard keeps the animation
        // and event to one run.
        if (bUnlocked)
        {
            return;
        }

        bUnlocked = true;
        if (animator)
        {
            animator.SetTrigger("tUnlock");
        }
        
        onUnlocked?.Invoke(this);
    }

    public bool IsUnlocked()
    {
        return bUnlocked;
    }
}
