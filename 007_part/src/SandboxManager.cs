/*
 * Runs the server side of the sandbox tools: spawning props near a player, toggling no-clip,
 * adjusting speed and jump multipliers, and clearing spawned props. Each Client method packs the
 * caller's network IDs and arguments and sends them to the server. The matching Server handler
 * reads them in the same order, returns unless ValidateUser passes, and then acts. At Awake the
 * prop prefabs listed in the serialized categories are collected as GUIDs, and only those may be
 * spawned. Spawned objects are tracked oldest-first in a capped linked list that clear-all
 * empties.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SandboxManager : HawkNetworkBehaviour
{
    /// <summary>
    /// GUIDs of prop prefabs reachable from the categories. The set is filled once in Awake and
    /// checked by ServerSpawnProp before any spawn.
    /// </summary>
    HashSet<Guid> validSpawnables = new HashSet<Guid>();

    /// <summary>
    /// Upper bound on tracked spawns; reaching it evicts the oldest entry.
    /// </summary>
    const int MaxSpawnCount = 1000;

    /// <summary>
    /// Spawned props in spawn order, with the oldest at the front. Entries leave when destroyed,
    /// when evicted at MaxSpawnCount, or on clear-all.
    /// </summary>
    LinkedList<HawkNetworkBehaviour> spawnedObjects = new LinkedList<HawkNetworkBehaviour>();

    /// <summary>
    /// RPC IDs are assigned in RegisterRPCs. The client senders use them, so they are meaningful
    /// only after registration.
    /// </summary>
    byte RPC_SERVER_SPAWN_PROP;
    byte RPC_SERVER_TOGGLE_NO_CLIP;
    byte RPC_SERVER_INCREASE_PLAYER_SPEED;
    byte RPC_SERVER_INCREASE_PLAYER_JUMP;
    byte RPC_SERVER_CLEAR_ALL_SPAWNED_OBJECTS;

    [SerializeField]
    private SandboxMenuCategoryScriptableObject[] categories;

    /// <summary>
    /// Reusable buffers. The array receives overlap results for vehicle spawns, so at most 300
    /// colliders are seen per query; the list gathers a prop's colliders to measure it.
    /// </summary>
    Collider[] collidersCache = new Collider[300];
    List<Collider> collidersListCache = new List<Collider>();

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_SERVER_SPAWN_PROP = networkObject.RegisterRPC(ServerSpawnProp);
        RPC_SERVER_TOGGLE_NO_CLIP = networkObject.RegisterRPC(ServerToggleNoClip);
        RPC_SERVER_INCREASE_PLAYER_SPEED = networkObject.RegisterRPC(ServerIncreasePlayerSpeed);
        RPC_SERVER_INCREASE_PLAYER_JUMP = networkObject.RegisterRPC(ServerIncreasePlayerJump);
        RPC_SERVER_CLEAR_ALL_SPAWNED_OBJECTS = networkObject.RegisterRPC(ServerClearAllSpawnedObjects);
    }

    protected override void Awake()
    {
        base.Awake();
        // Runs in Awake so the allow-list exists before any spawn request is handled.
        BakeValidSpawnables();
    }

    /// <summary>
    /// Skips null categories and categories without props. It also skips props whose prefab
    /// reference is null, whose runtime key is invalid, or whose asset GUID does not parse.
    /// Duplicate GUIDs collapse in the set.
    /// </summary>
    void BakeValidSpawnables()
    {
        foreach (SandboxMenuCategoryScriptableObject category in categories)
        {
            if (!category)
            {
                continue;
            }

            SandboxMenuPropScriptableObject[] props = category.GetProps();
            if (props != null)
            {
                foreach (SandboxMenuPropScriptableObject prop in props)
                {
                    UnityEngine.AddressableAssets.AssetReference reference = prop.GetPropPrefab();
                    if (reference != null && reference.RuntimeKeyIsValid())
                    {
                        if (Guid.TryParse(reference.AssetGUID, out Guid guid))
                        {
                            validSpawnables.Add(guid);
                        }
                    }
                }
            }
        }
    }

    public void ClientIncreasePlayerSpeed(PlayerController playerController, PlayerCharacter playerCharacter, float speedAdjust)
    {
        // Returns quietly when the network object is null, so nothing is sent.
        if (networkObject == null)
        {
            return;
        }

        // Order matters: ServerIncreasePlayerSpeed reads the controller ID, then the character ID,
        // then the float.
        object[] args = new object[] 
        { 
            playerController.networkObject.GetNetworkID(),
            playerCharacter.networkObject.GetNetworkID(),
            speedAdjust
        };

        networkObject.SendRPC(RPC_SERVER_INCREASE_PLAYER_SPEED, RPCRecievers.Server, args);
    }

    public void ClientIncreasePlayerJump(PlayerController playerController, PlayerCharacter playerCharacter, float jumpAdjust)
    {
        if (networkObject == null)
        {
            return;
        }

        object[] args = new object[]
        {
            playerController.networkObject.GetNetworkID(),
            playerCharacter.networkObject.GetNetworkID(),
            jumpAdjust
        };

        networkObject.SendRPC(RPC_SERVER_INCREASE_PLAYER_JUMP, RPCRecievers.Server, args);
    }

    public void ClientSpawnProp(PlayerController playerController, SandboxMenuPropScriptableObject propInstance)
    {
        if (networkObject == null)
        {
            return;
        }

        // Only the prefab's asset GUID string is sent; the server parses it and checks it against
        // validSpawnables.
        object[] args = new object[]
        {
            playerController.networkObject.GetNetworkID(),
            propInstance.GetPropPrefab().AssetGUID
        };

        networkObject.SendRPC(RPC_SERVER_SPAWN_PROP, RPCRecievers.Server, args);
    }

    public void ClientToggleNoClip(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        if (networkObject == null)
        {
            return;
        }

        object[] args = new object[] 
        { 
            playerController.networkObject.GetNetworkID(),
            playerCharacter.networkObject.GetNetworkID()
        };

        networkObject.SendRPC(RPC_SERVER_TOGGLE_NO_CLIP, RPCRecievers.Server, args);
    }

    public void ClientClearAllSpawnedObjects(PlayerController playerController)
    {
        if (networkObject == null)
        {
            return;
        }

        object[] args = new object[]
        {
            playerController.networkObject.GetNetworkID()
        };

        networkObject.SendRPC(RPC_SERVER_CLEAR_ALL_SPAWNED_OBJECTS, RPCRecievers.Server, args);
    }

    /// <summary>
    /// The reader is sequential, so the character ID and the adjustment are read only after the
    /// controller passes ValidateUser, in the order the client wrote them.
    /// </summary>
    void ServerIncreasePlayerJump(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        HawkConnection sender = info.sender;

        if (!ValidateUser(playerController, sender))
        {
            return;
        }

        PlayerCharacter playerCharacter = UnitySingleton<GameInstance>.Instance.GetPlayerCharacterByNetworkID(reader.ReadUInt32());
        // The character must also belong to the sending connection, not just the controller.
        if (!playerCharacter || playerCharacter.networkObject.GetOwner() != info.sender)
        {
            return;
        }

        PlayerCharacterMovement pcm = playerCharacter.GetPlayerCharacterMovement();
        if (pcm)
        {
            float jumpAdjust = reader.ReadSingle();
            // Adds to the current multiplier rather than replacing it. A multiplier of 1 with an
            // adjustment of 0.5 becomes 1.5, and a later -0.5 brings it back to 1.
            pcm.SetJumpMultiplier(pcm.GetJumpMultiplier() + jumpAdjust);
        }
    }

    /// <summary>
    /// Same checks and read order as ServerIncreasePlayerJump, applied to the speed multiplier.
    /// </summary>
    void ServerIncreasePlayerSpeed(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        HawkConnection sender = info.sender;

        if (!ValidateUser(playerController, sender))
        {
            return;
        }

        PlayerCharacter playerCharacter = UnitySingleton<GameInstance>.Instance.GetPlayerCharacterByNetworkID(reader.ReadUInt32());
        if (!playerCharacter || playerCharacter.networkObject.GetOwner() != info.sender)
        {
            return;
        }

        PlayerCharacterMovement pcm = playerCharacter.GetPlayerCharacterMovement();
        if (pcm)
        {
            float speedAdjust = reader.ReadSingle();
            pcm.SetSpeedMultiplier(pcm.GetSpeedMultiplier() + speedAdjust);
        }
    }

    void ServerToggleNoClip(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        HawkConnection sender = info.sender;

        if (!ValidateUser(playerController, sender))
        {
            return;
        }

        PlayerCharacter playerCharacter = UnitySingleton<GameInstance>.Instance.GetPlayerCharacterByNetworkID(reader.ReadUInt32());
        if (!playerCharacter || playerCharacter.networkObject.GetOwner() != info.sender)
        {
            return;
        }

        PlayerCharacterMovement pcm = playerCharacter.GetPlayerCharacterMovement();
        if (pcm)
        {
            // Flips the current no-clip state, so each call alternates it.
            pcm.SetNoClipEnabled(!pcm.IsNoClipEnabled());
        }
    }

    /// <summary>
    /// Validates the caller, then spawns the prefab only if its GUID string parses and is in
    /// validSpawnables. A parseable but unlisted GUID logs an error, and a string that does not
    /// parse is ignored silently. The prop first appears in front of the player and is repositioned
    /// once the spawn completes.
    /// </summary>
    void ServerSpawnProp(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        HawkConnection sender = info.sender;

        if (!ValidateUser(playerController, sender))
        {
            return;
        }

        string netId = reader.ReadString();

        if (Guid.TryParse(netId, out Guid guid))
        {
            if (validSpawnables.Contains(guid))
            {
                // A player with no transform gets no spawn and no error.
                Transform playerTransform = playerController.GetPlayerTransform();
                if (playerTransform)
                {
                    NetworkPrefab.SpawnNetworkPrefab(
                        assetReference : new UnityEngine.AddressableAssets.AssetReference(netId),
                        onComplete: (x) =>
                        {
                            if(x && playerTransform) // The Player should still be around
                            {
                                // Two destroy hooks, one on the behaviour and one on its network
                                // object, both remove the entry. Removing an entry that is already
                                // gone leaves the list unchanged, and the check on this skips the
                                // work once the manager itself is destroyed.
                                x.onDestroy.AddCallback(_ =>
                                {
                                    if (this)
                                    {
                                        spawnedObjects.Remove(x);
                                    }
                                });

                                x.networkObject.onDestroy.AddCallback(_ =>
                                {
                                    if (this)
                                    {
                                        spawnedObjects.Remove(x);
                                    }
                                });
                                spawnedObjects.AddLast(x);

                                // With 999 tracked props, the 1000th spawn makes the count reach
                                // MaxSpawnCount, so the oldest one is vanished and dropped,
                                // leaving 999.
                                if(spawnedObjects.Count >= MaxSpawnCount)
                                {
                                    HawkNetworkBehaviour removeMe = spawnedObjects.First();
                                    if (removeMe)
                                    {
                                        spawnedObjects.Remove(removeMe);
                                        VanishComponent.VanishAndDestroy(removeMe.gameObject);
                                    }
                                }

                                // Measures the prop from its non-trigger colliders only; if it has
                                // none, the prop keeps its initial spawn position.
                                collidersListCache.Clear();
                                x.GetComponentsInChildren(collidersListCache);
                                collidersListCache.RemoveAll(y => y.isTrigger);
                                if(collidersListCache.Count > 0)
                                {
                                    Bounds totalBounds = collidersListCache[0].bounds;
                                    for(int i=1;i< collidersListCache.Count; i++)
                                    {
                                        totalBounds.Encapsulate(collidersListCache[i].bounds);
                                    }

                                    // Places the prop at least 6 units ahead and 2 up, and further
                                    // for larger props. For example, bounds 10 deep and 1 tall
                                    // give 10 forward and 2 up.
                                    float moveForward = Mathf.Max(6f, totalBounds.size.z);
                                    float moveUp = Mathf.Max(2f, totalBounds.size.y);

                                    x.transform.position = playerTransform.position + (playerTransform.forward * moveForward) + (Vector3.up * moveUp);

                                    // For vehicles, any other vehicle with a collider in the
                                    // overlap box built from the measured bounds is vanished and
                                    // destroyed. The new vehicle's own colliders are skipped by
                                    // the otherPV != x test.
                                    PlayerVehicle playerVehicle = x as PlayerVehicle;
                                    if(playerVehicle)
                                    {
                                        int count = Physics.OverlapBoxNonAlloc(totalBounds.center, totalBounds.extents, collidersCache, x.transform.rotation, int.MaxValue, QueryTriggerInteraction.Ignore);
                                        for(int i=0;i<count;i++)
                                        {
                                            PlayerVehicle otherPV = collidersCache[i].GetComponentInParent<PlayerVehicle>();
                                            if(otherPV && otherPV != x)
                                            {
                                                VanishComponent.VanishAndDestroy(otherPV.gameObject);
                                            }
                                        }
                                        playerVehicle.SetIsOptimized(false);
                                    }
                                }
                            }
                        },
                        position: playerTransform.position + (playerTransform.forward * 6f) + (Vector3.up * 2f),
                        rotation: playerTransform.rotation);
                }
            }
            else
            {
                Debug.LogError("Not able to spawn " + netId + " because this is not a valid spawnable object - please add category to the SandboxManager");
            }
        }
    }

    void ServerClearAllSpawnedObjects(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        HawkConnection sender = info.sender;

        if (!ValidateUser(playerController, sender))
        {
            return;
        }

        // Copies and clears the list before destroying, so destroy callbacks that remove entries
        // cannot change the list while it is being walked.
        HawkNetworkBehaviour[] spawnedObjectsList = spawnedObjects.ToArray();
        spawnedObjects.Clear();

        foreach(HawkNetworkBehaviour spawnedObject in spawnedObjectsList)
        {
            // Entries whose object is already destroyed are skipped.
            if (spawnedObject)
            {
                VanishComponent.VanishAndDestroy(spawnedObject.gameObject);
            }
        }
    }

    /// <summary>
    /// True only when the controller exists, is owned by the sending connection, is a
    /// ModdablePlayerController, and has sandbox enabled. Every server handler here returns early
    /// otherwise.
    /// </summary>
    bool ValidateUser(PlayerController playerController, HawkConnection sender)
    {
        return playerController
               && playerController.networkObject.GetOwner() == sender
               && playerController is ModdablePlayerController moddablePlayerController
               && moddablePlayerController.IsSandboxEnabled();
    }

    /// <summary>
    /// Exposes the same array that BakeValidSpawnables read at Awake.
    /// </summary>
    public SandboxMenuCategoryScriptableObject[] GetCategories()
    {
        return categories;
    }
}
