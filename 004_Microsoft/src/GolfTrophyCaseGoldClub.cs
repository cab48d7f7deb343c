/*
 * Runs a trophy case that opens when a matching key object enters keyTrigger. A DynamicObject
 * whose asset ID equals that of keyPrefab opens the case once and is then destroyed. OpenDoor sets
 * the animator trigger locally and sends an RPC so other peers do the same. Animation events then
 * play the open sound and, once per peer, hide the fake club in the case. Only the server spawns
 * the real gold club at goldClubSpawnPoint.
 */
using UnityEngine;
using FMODUnity;
using HawkNetworking;

public class GolfTrophyCaseGoldClub : HawkNetworkBehaviour
{
    [SerializeField]
    private Animator animator;
    
    [SerializeField]
    private DynamicObject keyPrefab;

    [SerializeField]
    private DynamicObject goldClubPrefab;

    [SerializeField]
    private Transform goldClubSpawnPoint;
    
    [SerializeField]
    private ColliderTriggerEvent keyTrigger;

    [SerializeField]
    private GameObject fakeGoldClub;

    [SerializeField]
    private string openAnimationTrigger = "tOpen";
    
    [SerializeField, EventRef]
    private string openSound;
    
    /// <summary>
    /// Latched by OpenDoor and checked first in OnKeyTriggerEnter, so later keys are neither
    /// matched nor destroyed.
    /// </summary>
    private bool bOpened = false;
    /// <summary>
    /// Guards AnimationEvent_SpawnKey, so a repeated event hides the fake club and spawns the real
    /// one only once on this peer.
    /// </summary>
    private bool bSpawnedKey = false;

    private byte RPC_CLIENT_OPEN;
    
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_OPEN = networkObject.RegisterRPC(ClientOpen);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (keyTrigger)
        {
            keyTrigger.onTriggerEnter.AddListener(OnKeyTriggerEnter);
        }
    }

    private void OnKeyTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // Can only open once
        if (bOpened)
        {
            return;
        }

        var dynamicObject = collider.GetComponentElseParent<DynamicObject>();
        if (!dynamicObject)
        {
            return;
        }

        // Keys are matched by asset ID, so any instance of keyPrefab counts. If keyPrefab is
        // unset, nothing opens the case.
        if (!keyPrefab || keyPrefab.GetAssetId() != dynamicObject.GetAssetId())
        {
            return;
        }
        
        // Only a matching key reaches this point, so other objects entering the trigger are never
        // destroyed.
        OpenDoor();
        
        // Destroy key
        dynamicObject.DestroyGameObject();
    }

    /// <summary>
    /// Plays the door open sound. Should be called roughly from when opening begins
    /// </summary>
    private void AnimationEvent_StartOpen()
    {
        if (!string.IsNullOrEmpty(openSound))
        {
            RuntimeManager.PlayOneShot(openSound,  transform.position);
        }
    }
    
    /// <summary>
    /// Spawns a gold club. Only server does this
    /// </summary>
    private void AnimationEvent_SpawnKey()
    {
        // Already spawned a key
        if (bSpawnedKey)
        {
            return;
        }

        // Hide the fake gold club in the case
        if (fakeGoldClub)
        {
            // Hidden on every peer that runs the event, server and clients alike.
            fakeGoldClub.gameObject.SetActive(false);
        }
        
        bSpawnedKey = true;
        
        // Only server spawns the gold club
        if (networkObject != null && networkObject.IsServer())
        {
            if (goldClubPrefab && goldClubSpawnPoint)
            {
                // Only the server calls the networked spawn; clients only hide the fake club.
                NetworkPrefab.SpawnNetworkPrefab(goldClubPrefab.gameObject, null, goldClubSpawnPoint.position, goldClubSpawnPoint.rotation);
            }
        }
    }

    private void OpenDoor()
    {
        if (bOpened)
        {
            return;
        }

        bOpened = true;

        networkObject.SendRPC(RPC_CLIENT_OPEN, true, RPCRecievers.All);
        
        OpenDoor_Internal();
    }
    
    private void OpenDoor_Internal()
    {
        if (animator)
        {
            // If no animator is assigned, opening has no visible effect and no animation events
            // fire from it.
            animator.SetTrigger(openAnimationTrigger);
        }
    }
    
    private void ClientOpen(HawkNetReader reader, HawkRPCInfo info)
    {
        // No need for server to play twice
        if (networkObject.IsServer())
        {
            return;
        }
        
        OpenDoor_Internal();
    }
}
