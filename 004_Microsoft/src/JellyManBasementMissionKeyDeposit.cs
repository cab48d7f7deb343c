/*
 * Turns a key dropped into a trigger into unlocking the jelly basement. The trigger handler keeps
 * only objects made from the key prefab and throttles repeated entries. It asks the owner of each
 * nearby player controller to check the key. That client unlocks the basement if it is still
 * locked, plays the unlock sound, hides the key and asks the server to confirm. The server then
 * hides and destroys the networked key.
 */
using HawkNetworking;
using FMODUnity;
using System;
using System.Collections.Generic;
using UnityEngine;

public class JellyManBasementMissionKeyDeposit : HawkNetworkSubBehaviour
{
    byte RPC_CLIENT_CHECK_KEY;
    byte RPC_SERVER_CONFIRM_KEY;
    [SerializeField] ColliderTriggerEvent triggerEvent;
    [SerializeField] HawkNetworkBehaviour keyPrefab;
    [SerializeField] PlayerControllersRadius controllersRadius;
    [SerializeField][WorldMission] string jellyBasementGUIDStr;
    [SerializeField][EventRef] string doorUnlockedSound;

    /// <summary>
    /// Same throttle as the jelly deposit: the same object is checked again only after 0.5 seconds,
    /// and a new object is checked at once.
    /// </summary>
    HawkNetworkBehaviour previousCheck;
    float timeChecked;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_CHECK_KEY = networkObject.RegisterRPC(ClientCheckKey);
        RPC_SERVER_CONFIRM_KEY = networkObject.RegisterRPC(ServerConfirmKey);
    }
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        triggerEvent.onTriggerEnter.AddListener(OnTriggerEventEnter);
    }

    void OnTriggerEventEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        HawkNetworkBehaviour hawkNetworkBehaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
        if (hawkNetworkBehaviour)
        {
            if (previousCheck != hawkNetworkBehaviour || Time.time - timeChecked >= 0.5f)
            {
                previousCheck = hawkNetworkBehaviour;
                timeChecked = Time.time;

                // Matching is by prefab asset id, so any spawned copy of the key prefab counts.
                if (hawkNetworkBehaviour.GetAssetId() == keyPrefab.GetAssetId())
                {
                    if (controllersRadius)
                    {
                        // Every player in the radius, local or not, gets the check RPC at its
                        // owner's client.
                        List<PlayerController> playerControllers = controllersRadius.GetPlayerControllers(false);
                        for (int i = 0; i < playerControllers.Count; ++i)
                        {
                            PlayerController playerController = playerControllers[i];
                            if (playerController)
                            {
                                networkObject.SendRPC(RPC_CLIENT_CHECK_KEY, playerController.networkObject.GetOwner(), hawkNetworkBehaviour.networkObject.GetNetworkID());
                            }
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Runs on a player's owning client. The unlock happens only while the basement is still
    /// locked, so after it opens, repeated RPCs for this key or for another key do nothing.
    /// </summary>
    void ClientCheckKey(HawkNetReader reader, HawkRPCInfo info)
    {
        uint networkID = reader.ReadUInt32();

        HawkNetworkBehaviour hawkNetworkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(networkID);
        if (hawkNetworkBehaviour)
        {
            if (Guid.TryParse(jellyBasementGUIDStr, out Guid missionGuid))
            {
                WorldMission worldMission = WorldMissionManager.Instance.GetActiveMission(missionGuid);
                if (worldMission)
                {
                    WorldMissionWobblyIslandJellyManBasement mission = worldMission as WorldMissionWobblyIslandJellyManBasement;
                    if (mission)
                    {
                        if (!mission.HasUnlockedBasement())
                        {
                            // Order: unlock the mission, play the sound, hide the key on this
                            // client, then ask the server to hide and destroy it on the network.
                            mission.UnlockBasement();

                            // Sound
                            if (!string.IsNullOrEmpty(doorUnlockedSound))
                            {
                                FMODUnity.RuntimeManager.PlayOneShot(doorUnlockedSound);
                            }

                            hawkNetworkBehaviour.gameObject.SetActive(false);
                            networkObject.SendRPC(RPC_SERVER_CONFIRM_KEY, RPCRecievers.Server, hawkNetworkBehaviour.networkObject.GetNetworkID());
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Server side: the resolved object must match the key prefab's asset id before it is hidden
    /// and destroyed after 0.2 seconds.
    /// </summary>
    void ServerConfirmKey(HawkNetReader reader, HawkRPCInfo info)
    {
        uint networkID = reader.ReadUInt32();

        HawkNetworkBehaviour netBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(networkID);
        if (netBehaviour && keyPrefab && netBehaviour.GetAssetId() == keyPrefab.GetAssetId())
        {
            netBehaviour.gameObject.SetActive(false);
            netBehaviour.networkObject.Destroy(0.2f);
        }
    }
}
