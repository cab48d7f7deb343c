/*
 * Turns baked colliders on and off per world chunk as the server loads and unloads chunks, and
 * tells baked IPhysicsCullingCallback components when their chunk's colliders change state.
 * PhysicsCullingSceneChunkData holds one chunk's position, colliders and callback GameObjects, and
 * its Bake collects the callback components at runtime. The scene's Bake indexes chunks by
 * position and creates reference counts, so a collider or callback listed in several chunks stays
 * on until all of those chunks have unloaded. Only the server keeps the component enabled and
 * subscribed, and Start switches off chunks not yet loaded.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[Serializable]
public class PhysicsCullingSceneChunkData
{
    [HawkReadOnly]
    public Vector2Int chunkPos;
    [HawkReadOnly]
    public Collider[] bakedColliders;
    [HawkReadOnly]
    public GameObject[] bakedCallbacksGameObjects;
    [NonSerialized]
    public List<IPhysicsCullingCallback> bakedCallbacks;

    public void Bake()
    {
        // GameObjects without an IPhysicsCullingCallback component are skipped, so the list can be
        // shorter than the array.
        bakedCallbacks = new List<IPhysicsCullingCallback>(bakedCallbacksGameObjects.Length);
        foreach (var go in bakedCallbacksGameObjects)
        {
            var callback = go.GetComponent<IPhysicsCullingCallback>();
            if (callback != null) bakedCallbacks.Add(callback);
        }
    }
}

[DisallowMultipleComponent]
public class PhysicsCullingScene : MonoBehaviour
{
    [SerializeField]
    private PhysicsCullingSceneChunkData[] bakedChunks;
    private Dictionary<Vector2Int, PhysicsCullingSceneChunkData> chunksDic;
    private Dictionary<Collider, byte> loadedColliderRefs;
    private Dictionary<IPhysicsCullingCallback, byte> loadedCallbackRefs;

    private void Awake()
    {
        // On clients the component disables itself in Awake, so OnEnable never subscribes to chunk
        // events; the lookups are still built.
        enabled = HawkNetworkManager.DefaultInstance.IsServer();

        Bake();
    }

    private void Start()
    {
        if (WorldManager.Instance)
        {
            // Any baked chunk the world manager does not report as loaded is unloaded here; with
            // no counts yet, this disables its colliders outright.
            for (int i = 0; i < bakedChunks.Length; i++)
            {
                //Catch opposite order of Awake->Start->OnEnable misuse
                if (!WorldManager.GetRawInstance().IsChunkLoaded(bakedChunks[i].chunkPos)) OnChunkUnloaded(bakedChunks[i].chunkPos);
            }
        }
    }

    private void OnEnable()
    {
        if (WorldManager.Instance)
        {
            WorldManager.GetRawInstance().onServerChunkLoaded += OnChunkLoaded;
            WorldManager.GetRawInstance().onServerChunkUnloaded += OnChunkUnloaded;
        }
    }

    private void OnDisable()
    {
        if (WorldManager.InstanceExists)
        {
            WorldManager.GetRawInstance().onServerChunkLoaded -= OnChunkLoaded;
            WorldManager.GetRawInstance().onServerChunkUnloaded -= OnChunkUnloaded;
        }
    }

    private void OnChunkLoaded(Vector2Int chunkPos)
    {
        // Positions with no baked chunk are ignored.
        if (chunksDic.TryGetValue(chunkPos, out var chunkData))
        {
            int colliderCount = chunkData.bakedColliders.Length;
            for (int i = 0; i < colliderCount; i++)
            {
                var collider = chunkData.bakedColliders[i];
                if (collider)
                {
                    // Example: a collider listed in chunks A and B is enabled when A loads (count
                    // 1), counted to 2 when B loads, kept on when A unloads (1), and disabled and
                    // dropped when B unloads (0). Counts are bytes, holding 0 to 255.
                    if (loadedColliderRefs.ContainsKey(collider))
                    {
                        loadedColliderRefs[collider]++;
                    }
                    else
                    {
                        loadedColliderRefs.Add(collider, 1);
                        collider.enabled = true;
                    }
                }
            }

            if(chunkData.bakedCallbacks != null)
            {
                foreach (var callback in chunkData.bakedCallbacks)
                {
                    if (loadedCallbackRefs.ContainsKey(callback))
                    {
                        loadedCallbackRefs[callback]++;
                    }
                    else
                    {
                        loadedCallbackRefs.Add(callback, 1);
                        callback.OnPhysicsCollidersEnabled();
                    }
                }
            }
        }
    }

    private void OnChunkUnloaded(Vector2Int chunkPos)
    {
        // Builds the lookups if needed; Bake returns at once when they already exist.
        Bake();

        if (chunksDic.TryGetValue(chunkPos, out var chunkData))
        {
            int colliderCount = chunkData.bakedColliders.Length;
            for (int i = 0; i < colliderCount; i++)
            {
                var collider = chunkData.bakedColliders[i];
                if (collider)
                {
                    if (loadedColliderRefs.ContainsKey(collider))
                    {
                        if (--loadedColliderRefs[collider] == 0)
                        {
                            collider.enabled = false;
                            loadedColliderRefs.Remove(collider);
                        }
                    }
                    else
                    {
                        // A collider never counted as loaded is disabled outright, which is how
                        // Start switches off chunks that were never loaded.
                        collider.enabled = false;
                    }
                }
            }

            if (chunkData.bakedCallbacks != null)
            {
                foreach (var callback in chunkData.bakedCallbacks)
                {
                    if (loadedCallbackRefs.ContainsKey(callback))
                    {
                        if (--loadedCallbackRefs[callback] == 0)
                        {
                            callback.OnPhysicsCollidersDisabled();
                            loadedCallbackRefs.Remove(callback);
                        }
                    }
                    else
                    {
                        // As with colliders, an uncounted callback is told of the disabling
                        // directly.
                        callback.OnPhysicsCollidersDisabled();
                    }
                }
            }
        }
    }

    private void Bake()
    {
        // Runs once; each chunkPos must be unique, since Dictionary.Add throws on a repeated key.
        if (chunksDic != null) return;

        chunksDic = new Dictionary<Vector2Int, PhysicsCullingSceneChunkData>(bakedChunks.Length);
        loadedColliderRefs = new Dictionary<Collider, byte>();
        loadedCallbackRefs = new Dictionary<IPhysicsCullingCallback, byte>();

        for (int i = 0; i < bakedChunks.Length; i++)
        {
            bakedChunks[i].Bake();
            chunksDic.Add(bakedChunks[i].chunkPos, bakedChunks[i]);
        }
    }
}
