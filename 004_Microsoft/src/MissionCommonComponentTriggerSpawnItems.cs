/*
 * Spawns a configured set of networked prefabs when a local player is inside a trigger and all
 * requirements are met. A request can come from trigger entry, from players already inside at
 * network start, or from a requirement variable change while a local player is inside. Each
 * request sends a payload-free RPC to the server, which asks each spawn entry to spawn its prefab.
 * An entry keeps at most one object, so repeated requests do nothing while its object exists or is
 * still being spawned. onItemSpawned is handed to each spawn and invoked with the new object.
 */
using HawkNetworking;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

[Serializable]
public class MissionCommonComponentTriggerSpawnItemsData
{
    [SerializeField]
    AssetReference prefab;
    [SerializeField]
    Transform spawnTransform;

    /// <summary>
    /// NonSerialized keeps this runtime state out of Unity serialization, so each load starts with
    /// nothing spawned.
    /// </summary>
    [NonSerialized]
    HawkNetworkBehaviour spawnedObject = null;
    [NonSerialized]
    bool bSpawningObject = false;

    public void TrySpawn(Action<HawkNetworkBehaviour> onSpawned)
    {
        // spawnedObject uses Unity's object-to-bool conversion, which becomes false once the
        // object is destroyed, so a destroyed item can be spawned again.
        if (spawnedObject || bSpawningObject)
            return;

        // Set before the spawn call, so any request made before the callback runs is dropped.
        bSpawningObject = true;

        NetworkPrefab.SpawnNetworkPrefab(prefab, (HawkNetworkBehaviour netBehaviour) =>
        {
            bSpawningObject = false;

            spawnedObject = netBehaviour;
            // DynamicObject instances stay unparented; every other spawned object is parented to
            // the spawn transform.
            if (netBehaviour is not DynamicObject)
            {
                netBehaviour.transform.parent = spawnTransform;
            }
            onSpawned?.Invoke(netBehaviour);
        }, spawnTransform.position, spawnTransform.rotation, null, true, true);
    }
}

public class MissionCommonComponentTriggerSpawnItems : HawkNetworkSubBehaviour
{
    byte RPC_SERVER_SPAWN_MISSION_ITEMS;

    /// <summary>
    /// Passed to every entry's TrySpawn and invoked with each new object; it may be null.
    /// </summary>
    public Action<HawkNetworkBehaviour> onItemSpawned;

    [SerializeField]
    WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField]
    MissionCommonComponentTriggerSpawnItemsData[] spawnItemsDatas;
    [SerializeField]
    MissionCommonComponentRequirement[] requirements;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_SERVER_SPAWN_MISSION_ITEMS = networkObject.RegisterRPC(ServerSpawnMissionItems);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;

        // Handle if player is already inside
        foreach (var characterInside in characterTrigger.GetOverlappingLocalPlayers())
        {
            OnLocalPlayerEnter(characterInside);
        }
    }

    private void OnEnable()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; ++i)
            {
                requirements[i].SetupVariableChangeCallback(OnVariableChanged);
            }
        }
    }

    private void OnDisable()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; ++i)
            {
                requirements[i].UnsetupVariableChangeCallback(OnVariableChanged);
            }
        }
    }

    void OnVariableChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
    {
        // A variable change requests a spawn only when a local player is already inside; otherwise
        // trigger entry makes the request later.
        if (characterTrigger.GetOverlappingLocalPlayers().Count > 0)
        {
            RequestSpawnMissionItems();
        }
    }

    protected override void OnValidate()
    {
        base.OnValidate();

        // Ensure network object
        HawkNetworkBehaviour netBehaviour = gameObject.GetComponentElseParent<HawkNetworkBehaviour>();
        if (!netBehaviour)
        {
            // Logged when OnValidate runs and the lookup finds no HawkNetworkBehaviour.
            Debug.LogError(gameObject.name + " needs a " + typeof(HawkNetworkBehaviour) + " to function properly", gameObject);
        }
    }

    private void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        RequestSpawnMissionItems();
    }

    /// <summary>
    /// Requirements are checked on the requesting client, and the RPC carries no data.
    /// </summary>
    public void RequestSpawnMissionItems()
    {
        if (requirements != null)
        {
            foreach(var requirement in requirements)
            {
                if (!requirement.IsRequirementsMet())
                {
                    return;
                }
            }
        }

        networkObject.SendRPC(RPC_SERVER_SPAWN_MISSION_ITEMS, RPCRecievers.Server);
    }

    void ServerSpawnMissionItems(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        if (spawnItemsDatas != null)
        {
            foreach (var spawnItemData in spawnItemsDatas)
            {
                // Each entry ignores the call if its object already exists or is still being
                // spawned, so duplicate requests are harmless.
                spawnItemData.TrySpawn(onItemSpawned);
            }
        }
    }
}
