/*
 * Spawns a jelly from a chute when a local player walks into a trigger during the conveyor stage
 * of the basement mission. The client sends a request to the server. The server turns it down
 * while a spawn is pending or while a dynamic object lies within one unit of the end point.
 * Otherwise it spawns at the start transform and broadcasts an RPC so that every client plays the
 * chute sound.
 */
using HawkNetworking;
using FMODUnity;
using System;
using UnityEngine;
using UnityEngine.Playables;

public class JellyManBasementMissionJellySpawner : HawkNetworkBehaviour
{
    byte RPC_SERVER_REQUEST_JELLY;
    byte RPC_CLIENT_SPAWEND_JELLY;
    [SerializeField] DynamicObjectLimitSpawner jellySpawner;
    [SerializeField] WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField] Transform startTransform;
    [SerializeField] Transform endTransform;
    [SerializeField] GameObject jellyPrefab;
    [SerializeField][WorldMission] string basementMissionGUIDStr;
    [SerializeField][EventRef] string spawnedSound = "event:/Objects/JellyManMission/Objects_JellyMission_JellyOutOfChute";

    /// <summary>
    /// True from the start of a server spawn until its completion callback; requests that arrive in
    /// between are dropped.
    /// </summary>
    bool bSpawning;
    WorldMissionWobblyIslandJellyManBasement mission;
    Guid basementMissionGUID;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_SERVER_REQUEST_JELLY = networkObject.RegisterRPC(ServerRequestJelly);
        RPC_CLIENT_SPAWEND_JELLY = networkObject.RegisterRPC(ClientSpawnedJelly);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        characterTrigger.onLocalPlayerEnter += OnLocalPlayerEntered;

        // The start callback is registered only if the mission is already active at this point.
        if (Guid.TryParse(basementMissionGUIDStr, out basementMissionGUID))
        {
            if (WorldMissionManager.Instance.GetActiveMission(basementMissionGUID))
            {
                WorldMissionManager.Instance.AddStartCallback(basementMissionGUID, OnMissionStarted);
            }
        }
    }

    void OnMissionStarted(WorldMission worldMission)
    {
        mission = worldMission as WorldMissionWobblyIslandJellyManBasement;

        HookMissionCallbacks();
    }
    void HookMissionCallbacks()
    {
        if (mission)
        {
        }
    }
    void UnhookMissionCallbacks()
    {
        if (mission)
        {
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (WorldMissionManager.InstanceExists)
        {
            WorldMissionManager.Instance.RemoveStartCallback(basementMissionGUID, OnMissionStarted);
        }

        UnhookMissionCallbacks();
    }

    void OnLocalPlayerEntered(PlayerCharacter playerCharacter)
    {
        WorldMissionWobblyIslandJellyManBasement worldMission = WorldMissionManager.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandJellyManBasement>();
        if (worldMission)
        {
            // Asks for a jelly only after the delivered dialog has played and before the conveyor
            // deliveries are complete.
            if (!worldMission.HasDeliveredJellysConveyor() && worldMission.HasPlayedJellysDeliveredDialog())
            {
                ServerRequestJelly();
            }
        }
    }

    /// <summary>
    /// Public entry point; the null check covers calls made before the network object exists.
    /// </summary>
    public void ServerRequestJelly()
    {
        if (networkObject == null)
        {
            return;
        }

        networkObject.SendRPC(RPC_SERVER_REQUEST_JELLY, RPCRecievers.Server);
    }

    void ClientSpawnedJelly(HawkNetReader reader, HawkRPCInfo info)
    {
        // Sound
        if (!string.IsNullOrEmpty(spawnedSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(spawnedSound, transform.position);
        }
    }
    void ServerRequestJelly(HawkNetReader reader, HawkRPCInfo info)
    {
        if (bSpawning)
            return;

        // Check area is clear
        Collider[] colliders = Physics.OverlapSphere(endTransform.position, 1.0f, LayerMask.GetMask("DynamicObject"), QueryTriggerInteraction.Ignore);
        // The query ignores trigger colliders. A collider blocks the spawn only if it or a parent
        // carries a DynamicObject, so a jelly is not spawned onto an object still lying at the
        // exit.
        for (int i = 0; i < colliders.Length; ++i)
        {
            Collider collider = colliders[i];
            if (collider.GetComponentElseParent<DynamicObject>())
            {
                return;
            }
        }

        // If the spawner's own limit check fails, nothing spawns and bSpawning stays false.
        if (jellySpawner.IsSpawnable())
        {
            bSpawning = true;
            jellySpawner.ServerSpawn(jellyPrefab, x =>
            {
                bSpawning = false;

                // Sent to all receivers; each one plays the sound at the spawner's position.
                networkObject.SendRPC(RPC_CLIENT_SPAWEND_JELLY, RPCRecievers.All);
            }, startTransform.position, startTransform.rotation);
        }
    }
}
