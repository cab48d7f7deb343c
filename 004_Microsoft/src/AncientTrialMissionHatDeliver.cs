/*
 * Server-side detection of a hat object brought into a trigger, which clients near it must confirm
 * before the hat is destroyed. On the server, OnColliderTriggerEnter filters for the hat prefab's
 * asset id, debounces, and starts HatChecking. HatChecking sends ClientCheckHat to the owner of
 * each controller in the radius and keeps the hat's network id in checkingObjects for one second.
 * A client that finds the mission ready replies with ServerConfirmHat to all peers and plays the
 * door cutscene. The server destroys the hat on the first confirmation for an id still being
 * checked.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AncientTrialMissionHatDeliver : HawkNetworkSubBehaviour
{
    /// <summary>
    /// RPC ids assigned in RegisterRPCs; they are only valid after registration has run.
    /// </summary>
    private byte RPC_CLIENT_CHECK_HAT;
    private byte RPC_SERVER_CONFIRM_HAT;

    [SerializeField]
    private ColliderTriggerEvent colliderTrigger;

    [SerializeField]
    private DynamicObject dynamicHatPrefab;

    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;

    private DynamicObject previousObject;
    /// <summary>
    /// Time.time of the last accepted hat entry, used together with previousObject for the 0.5 s
    /// debounce.
    /// </summary>
    private float timeSinceCollide;

    /// <summary>
    /// Network ids with a check in progress. An id in this list blocks a second check and lets only
    /// the first confirmation through.
    /// </summary>
    private List<uint> checkingObjects = new List<uint>();

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_CHECK_HAT = networkObject.RegisterRPC(ClientCheckHat);
        RPC_SERVER_CONFIRM_HAT = networkObject.RegisterRPC(ServerConfirmHat);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if(networkObject.IsServer() && colliderTrigger)
        {
            colliderTrigger.onTriggerEnter.AddListener(OnColliderTriggerEnter);
        }
    }

    private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        DynamicObject triggerObject = collider.GetComponentElseParent<DynamicObject>();
        if(triggerObject && dynamicHatPrefab && triggerObject.GetAssetId() == dynamicHatPrefab.GetAssetId())
        {
            // The same hat re-entering within 0.5 s is ignored, while a different hat always
            // passes. For example, entries at 10.0 s and 10.3 s give one check. A third entry at
            // 10.6 s passes the debounce but is still blocked, because its id stays in
            // checkingObjects until 11.0 s.
            if(triggerObject.networkObject != null && (Time.time - timeSinceCollide >= 0.5f || previousObject != triggerObject))
            {
                previousObject = triggerObject;
                timeSinceCollide = Time.time;

                uint networkid = triggerObject.networkObject.GetNetworkID();
                if(checkingObjects.Contains(networkid) == false)
                {
                    checkingObjects.Add(networkid);

                    StartCoroutine(HatChecking(triggerObject));
                }
            }
        }
    }

    private IEnumerator HatChecking(DynamicObject hatObject)
    {
        if(!cutsceneRadius)
        {
            yield break;
        }

        uint networkid = hatObject.networkObject.GetNetworkID();
        System.Guid assetID = hatObject.GetAssetId();

        List<PlayerController> playerControllers = cutsceneRadius.GetPlayerControllers(false);
        for(int i = 0; i < playerControllers.Count; i++)
        {
            // The argument order, networkid then assetID, must match the reads in ClientCheckHat.
            networkObject.SendRPC(RPC_CLIENT_CHECK_HAT, playerControllers[i].networkObject.GetOwner(), networkid, assetID);
        }

        // Confirmations that arrive after this one-second window find the id gone and are ignored.
        yield return new WaitForSeconds(1.0f);

        checkingObjects.Remove(networkid);
    }

    private void ServerConfirmHat(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer() == false)
        {
            return;
        }

        uint networkid = reader.ReadUInt32();

        // Remove returns true only for the first confirmation, so replies from several clients
        // destroy the hat just once.
        if (checkingObjects.Remove(networkid))
        {
            HawkNetworkObject hatNetworkObject = HawkNetworkManager.DefaultInstance.FindNetworkObject(networkid);
            if (hatNetworkObject != null)
            {
                hatNetworkObject.Destroy();
            }
        }
    }

    private void ClientCheckHat(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only requests sent by the host are acted on.
        if(info.sender.IsHost == false)
        {
            return;
        }

        uint networkid = reader.ReadUInt32();
        System.Guid assetID = reader.ReadGUID();
        if (dynamicHatPrefab && dynamicHatPrefab.GetAssetId() == assetID)
        {
            WorldMissionWobblyIslandAncientTrials ancientTrialMission = WorldMissionManager.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandAncientTrials>();

            if(ancientTrialMission && !ancientTrialMission.HasDeliveredHat() && ancientTrialMission.HasPlayedAllScrollsDelivered())
            {
                // Sent to all peers, but ServerConfirmHat returns early everywhere except on the
                // server.
                networkObject.SendRPC(RPC_SERVER_CONFIRM_HAT, RPCRecievers.All, networkid);

                ancientTrialMission.PlayTrialDoorCutscene();
            }
        }
    }
}
