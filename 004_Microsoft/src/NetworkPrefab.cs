/*
 * Spawns network prefabs and prepares each spawned hierarchy. Spawning can start from an existing
 * behaviour, an Addressables address, an asset reference or a prefab. The address path loads the
 * asset, checks that it is registered with the network manager, then hands off to the prefab
 * overload. Every successful path runs HandleSpawnedObject before the caller's callback, and
 * failures report null. HandleSpawnedObject can load the target chunk, configures world dynamic
 * objects, wakes rigidbodies and marks transform syncs dirty. DespawnObjectsAround clears the
 * space an object occupies by respawning players and vanishing objects found inside its collider
 * bounds.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent]
public class NetworkPrefab : MonoBehaviour
{
    /// <summary>
    /// Shared scratch lists reused by every call to avoid allocation; each user clears its list
    /// before filling it.
    /// </summary>
    private static List<WorldDynamicObject> worldDynamicCache = new List<WorldDynamicObject>();
    private static List<Rigidbody> rigidbodyCache = new List<Rigidbody>();
    private static List<HawkTransformSync> transformSyncCache = new List<HawkTransformSync>();
    private static List<Collider> CollidersListCache = new List<Collider>();
    /// <summary>
    /// The non-allocating overlap query returns at most 300 colliders, so hits beyond that are not
    /// processed.
    /// </summary>
    private static Collider[] CollidersListCacheArray = new Collider[300];

    public static void DuplicateNetworkPrefab(HawkNetworkBehaviour networkBehaviour, Action<HawkNetworkBehaviour> onComplete = null, Vector3? position = null, Quaternion? rotation = null, HawkConnection owner = null, bool bUseChunkSystem = true, bool bSendTransform = false, bool bCheckChunk = false, bool bMarkAsReplaced = true)
    {
        // Resolves the behaviour's asset id to its registered reference, then spawns a copy
        // through that reference's address.
        AssetReference reference = HawkNetworkManager.DefaultInstance.GetNetworkAssetReference(networkBehaviour.GetAssetId());
        if (reference != null)
        {
            SpawnNetworkPrefab(reference.AssetGUID, onComplete, position, rotation, owner, bUseChunkSystem, bSendTransform, bCheckChunk, bMarkAsReplaced);
        }
        else
        {
            // An unregistered asset id reports null at once.
            onComplete?.Invoke(null);
        }
    }

    public static void SpawnNetworkPrefab(string address, Action<HawkNetworkBehaviour> onComplete = null, Vector3? position = null, Quaternion? rotation = null, HawkConnection owner = null, bool bUseChunkSystem = true, bool bSendTransform = false, bool bCheckChunk = false, bool bMarkAsReplaced = true)
    {
        if (!string.IsNullOrEmpty(address))
        {
            AsyncOperationHandle handle = Addressables.LoadAssetAsync<GameObject>(address);
            // Loading is asynchronous, so onComplete may run on a later frame.
            handle.Completed += (x) =>
            {
                if (x.Status == AsyncOperationStatus.Succeeded)
                {
                    // Added after the caller's callback, so the loaded asset is released after the
                    // caller gets the instance. It also runs on the unregistered path below, which
                    // invokes onComplete with null.
                    onComplete += (HawkNetworkBehaviour instance) =>
                    {
                        Addressables.Release(handle);
                    };

                    HawkNetworkBehaviour newPrefab = (x.Result as GameObject).GetComponent<HawkNetworkBehaviour>();
                    Guid id = newPrefab.GetAssetId();

                    // Only assets registered with the manager are instantiated over the network.
                    if (HawkNetworkManager.DefaultInstance.GetNetworkAssetReference(id) != null)
                    {
                        SpawnNetworkPrefab(newPrefab.gameObject, onComplete, position, rotation, owner, bUseChunkSystem, bSendTransform, bCheckChunk, bMarkAsReplaced);
                    }
                    else
                    {
                        Debug.LogError($"{address} isn't registered with the network manager");
                        onComplete?.Invoke(null);
                    }
                }
                else
                {
                    onComplete?.Invoke(null);
                }
            };
        }
        else
        {
            onComplete?.Invoke(null);
        }
    }

    public static void SpawnNetworkPrefab(AssetReference assetReference, Action<HawkNetworkBehaviour> onComplete = null, Vector3? position = null, Quaternion? rotation = null, HawkConnection owner = null, bool bUseChunkSystem = true, bool bSendTransform = false, bool bCheckChunk = false, bool bMarkAsReplaced = true)
    {
        HawkNetworkManager manager = HawkNetworkManager.DefaultInstance;
        if (manager)
        {
            // Setup runs inside the manager's callback and before onComplete, so callers always
            // receive a prepared object.
            manager.InstantiateNetworkPrefab(assetReference, (networkBehaviour) =>
            {
                HandleSpawnedObject(networkBehaviour, position, bUseChunkSystem, bCheckChunk, bMarkAsReplaced);
                onComplete?.Invoke(networkBehaviour);
            }, position, rotation, owner, bSendTransform);
        }
        else
        {
            onComplete?.Invoke(null);
        }
    }

    public static void SpawnNetworkPrefab(GameObject prefab, Action<HawkNetworkBehaviour> onComplete = null, Vector3? position = null, Quaternion? rotation = null, HawkConnection owner = null, bool bUseChunkSystem = true, bool bSendTransform = false, bool bCheckChunk = false, bool bMarkAsReplaced = true)
    {
        HawkNetworkManager manager = HawkNetworkManager.DefaultInstance;
        if (manager)
        {
            manager.InstantiateNetworkPrefab(prefab, (networkBehaviour) =>
            {
                HandleSpawnedObject(networkBehaviour, position, bUseChunkSystem, bCheckChunk, bMarkAsReplaced);
                onComplete?.Invoke(networkBehaviour);
            }, position, rotation, owner, bSendTransform);
        }
        else
        {
            onComplete?.Invoke(null);
        }
    }

    /// <summary>
    /// Synchronous variant: returns the instance directly, or null when there is no manager or
    /// instantiation yields nothing.
    /// </summary>
    public static HawkNetworkBehaviour SpawnNetworkPrefab(GameObject prefab, Vector3? position = null, Quaternion? rotation = null, HawkConnection owner = null, bool bUseChunkSystem = true, bool bSendTransform = false, bool bCheckChunk = false, bool bMarkAsReplaced = true)
    {
        HawkNetworkManager manager = HawkNetworkManager.DefaultInstance;

        if (manager)
        {
            HawkNetworkBehaviour newBehaviour = manager.InstantiateNetworkPrefab(prefab, position, rotation, owner, bSendTransform);

            if (newBehaviour)
            {
                HandleSpawnedObject(newBehaviour, position, bUseChunkSystem, bCheckChunk, bMarkAsReplaced);

                return newBehaviour;
            }
        }

        return null;
    }

    static private void HandleSpawnedObject(HawkNetworkBehaviour networkBehaviour, Vector3? position = null, bool bUseChunkSystem = true, bool bCheckChunk = false, bool bMarkAsReplaced = true)
    {
        if (networkBehaviour)
        {
            if (bCheckChunk)
            {
                // With no position given, the chunk at the world origin is checked.
                Vector2Int chunkPosition = WorldManager.WorldToChunkSpace(position.HasValue ? position.Value : Vector3.zero);

                // Loads the chunk only when a world manager exists and the chunk is not already
                // loaded.
                if (WorldManager.Instance && !WorldManager.GetRawInstance().IsChunkLoaded(chunkPosition))
                {
                    WorldManager.GetRawInstance().LoadChunk(chunkPosition);
                }
            }

            worldDynamicCache.Clear();
            // Passing true includes inactive children, so disabled parts of the hierarchy are
            // configured too.
            networkBehaviour.GetComponentsInChildren(true, worldDynamicCache);

            foreach (WorldDynamicObject dynamicObject in worldDynamicCache)
            {
                if (dynamicObject)
                {
                    // One flag drives both moving with chunk changes and allowing scene changes.
                    dynamicObject.SetMoveSceneOnChunkChanged(bUseChunkSystem);
                    dynamicObject.SetAllowedSceneChanged(bUseChunkSystem);
                    if (bMarkAsReplaced)
                    {
                        dynamicObject.MarkReplacement();
                    }
                }
            }

            rigidbodyCache.Clear();
            networkBehaviour.GetComponentsInChildren(true, rigidbodyCache);

            foreach (Rigidbody rigidbody in rigidbodyCache)
            {
                if (rigidbody)
                {
                    // Wakes each body so the spawned object starts simulating straight away.
                    rigidbody.WakeUp();
                }
            }

            transformSyncCache.Clear();
            networkBehaviour.GetComponentsInChildren(true, transformSyncCache);

            foreach (HawkTransformSync sync in transformSyncCache)
            {
                if (sync)
                {
                    sync.MarkDirty();
                }
            }
        }
    }

    public static void DespawnObjectsAround(GameObject gameObject)
    {
        if (!gameObject)
        {
            return;
        }

        CollidersListCache.Clear();
        gameObject.GetComponentsInChildren<Collider>(CollidersListCache);

        // Trigger colliders are left out, so only solid colliders define the region to clear.
        CollidersListCache.RemoveAll(x => x.isTrigger);

        if (CollidersListCache.Count > 0)
        {
            // Starts from the first collider's bounds and grows to include the rest; with no solid
            // colliders, nothing is cleared.
            Bounds bounds = CollidersListCache[0].bounds;
            for (int i = 1; i < CollidersListCache.Count; i++)
            {
                bounds.Encapsulate(CollidersListCache[i].bounds);
            }

            // The bounds are already axis-aligned in world space, so the box is checked without
            // any further rotation.
            int found = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents, CollidersListCacheArray, Quaternion.identity, int.MaxValue, QueryTriggerInteraction.Collide);

            // The layer mask int.MaxValue sets bits 0 to 30, and trigger colliders are included in
            // the query even though they were left out of the bounds.
            for (int i = 0; i < found; i++)
            {
                // A hit on any part of a player character asks that player's controller to
                // respawn.
                PlayerCharacter playerCharacter = CollidersListCacheArray[i].GetComponentInParent<PlayerCharacter>();

                if (playerCharacter)
                {
                    PlayerController playerController = playerCharacter.GetPlayerController();

                    if (playerController)
                    {
                        playerController.ClientRequestRespawn();
                    }
                }

                VanishComponent vanish = CollidersListCacheArray[i].GetComponentInParent<VanishComponent>();

                // The given object is skipped so it does not vanish itself.
                if (vanish && vanish.gameObject != gameObject)
                {
                    VanishComponent.VanishAndDestroy(vanish.gameObject);
                }
            }
        }
    }
}
