/*
 * Unlocks a fuse box when an object spawned from the key asset enters its trigger. The key is
 * vanished, and an RPC to all peers marks the box unlocked and plays its animation. On the server,
 * that RPC also switches off the linked lasers. A completion sting plays for clients whose local
 * player stands in the character trigger.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using HawkNetworking;
using UnityEngine.Events;
using FMODUnity;

public class BankFuseBox : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_UNLOCKED;

    [SerializeField] private AssetReference keyPrefab;
    [SerializeField] private ColliderTriggerEvent triggerEvent;
    [SerializeField] private Animator animator;
    [SerializeField] [EventRef] private string complete2DSound = "event:/Music/Stings/BankMission_Sting_CompleteTask";
    [SerializeField] private BankLazer[] lazers;
    [SerializeField] private WobblyPlayerCharacterTrigger characterTrigger;
    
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

    /// <summary>
    /// Any peer with a network object can detect the key and send the unlock. The bUnlocked flag
    /// stops later entries once the RPC has arrived.
    /// </summary>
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
        // A key is recognised when its raw asset id equals the AssetGUID of the key prefab
        // reference.
        if (networkBehaviour && networkBehaviour.GetAssetIdRaw() == keyPrefab.AssetGUID)
        {
            networkObject.SendRPC(RPC_CLIENT_UNLOCKED, true, RPCRecievers.All);
            VanishComponent.VanishAndDestroy(networkBehaviour.gameObject);
        }
    }

    private void ClientUnlocked(HawkNetReader reader, HawkRPCInfo info)
    {
        bUnlocked = true;
        if (animator)
        {
            animator.SetTrigger("tUnlock");
        }

        // Only the server switches the lasers off; BankLazer.ServerSetOn then broadcasts the
        // change to every peer.
        if (lazers != null && networkObject.IsServer())
        {
            foreach (var lazer in lazers)
            {
                lazer.ServerSetOn(false);
            }
        }
        
        // Plays only on clients with at least one local player overlapping the character trigger.
        if (false == string.IsNullOrEmpty(complete2DSound) && characterTrigger && characterTrigger.GetOverlappingLocalPlayers().Count > 0)
        {
            RuntimeManager.PlayOneShot(complete2DSound);
        }
    }
}
