/*
 * Unlocks a hidden bowling secret when a networked object spawned from the turtle prefab enters a
 * trigger collider. NetworkStart subscribes the trigger handler. When an object matches, the
 * server sends the activate RPC to all peers and starts a coroutine that opens the door after a
 * delay. ClientActivate runs on each receiving peer, plays the sound and swaps object visibility
 * once, guarded by bActivated.
 */
using System.Collections;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;


public class ArcadeBowlingSecret : HawkNetworkBehaviour
{
    /// <summary>
    /// Id returned by RegisterRPC; SendRPC needs it, so RegisterRPCs must run before any send.
    /// </summary>
    byte RPC_CLIENT_ACTIVATE;
    
    [SerializeField]
    AssetReference turtlePrefab;

    [SerializeField]
    ColliderTriggerEvent colliderTrigger;
   
    [SerializeField]
    AutomaticSingleDoor singleDoor;
    
    [SerializeField]
    float delayDoorOpeningSeconds = 1f;
    
    [SerializeField]
    GameObject[] showWhenActivated;
    [SerializeField]
    GameObject[] hideWhenActivated;

    [SerializeField, EventRef]
    string activateSound;

    /// <summary>
    /// Set only inside ClientActivate, so the trigger handler and the RPC stop acting only after
    /// this peer has run the activation.
    /// </summary>
    bool bActivated;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_ACTIVATE = networkObject.RegisterRPC(ClientActivate);
    }
    
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        colliderTrigger.onTriggerEnter.AddListener(OnColliderTriggerEnter);
    }

    void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider col)
    {
        if (bActivated)
        {
            return;
        }
        
        HawkNetworkBehaviour netBehaviour = col.GetComponentInParent<HawkNetworkBehaviour>();
        // Compares the prefab's addressable GUID with the asset id of the nearest
        // HawkNetworkBehaviour up the collider's hierarchy, so a child collider of a spawned
        // turtle also counts.
        if (netBehaviour && turtlePrefab.AssetGUID == netBehaviour.GetAssetIdRaw())
        {
            // Clients detect the same overlap but return here; only the server broadcasts and
            // opens the door.
            if (networkObject == null || !networkObject.IsServer())
            {
                return;
            }

            networkObject.SendRPC(RPC_CLIENT_ACTIVATE, true, RPCRecievers.All);
            StartCoroutine(ServerDelayDoorOpen());
        }
    }

    IEnumerator ServerDelayDoorOpen()
    {
        // Runs on the server only; the door opens delayDoorOpeningSeconds after the RPC was sent,
        // not at once.
        yield return new WaitForSeconds(delayDoorOpeningSeconds);

        if (singleDoor)
        {
            singleDoor.OpenDoor();
        }
    }

    void ClientActivate(HawkNetReader reader, HawkRPCInfo info)
    {
        if (bActivated)
        {
            return;
        }
        
        bActivated = true;
        
        if (!string.IsNullOrEmpty(activateSound))
        {
            RuntimeManager.PlayOneShot(activateSound, transform.position);
        }

        if (showWhenActivated != null && showWhenActivated.Length > 0)
        {
            foreach (var go in showWhenActivated)
            {
                if (go)
                {
                    go.SetActive(true);
                }
            }
        }

        if (hideWhenActivated != null && hideWhenActivated.Length > 0)
        {
            foreach (var go in hideWhenActivated)
            {
                if (go)
                {
                    go.SetActive(false);
                }
            }
        }
    }
}
