/*
 * Spawns networked objects on the server and caps how many it keeps alive at once. Each spawned
 * object gets a GUIDComponent carrying the spawner's own GUID, and GUIDComponentManager finds
 * every object tagged with that GUID. Before each spawn, LimitUpdate collects the tagged instances
 * that both ShouldDestory and onShouldDestory allow to be removed, and destroys them from the
 * front of the list to make room. IsSpawnable counts the tagged instances without destroying any.
 */
using Facepunch.Steamworks.Data;
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;

[RequireComponent(typeof(GUIDComponent))]
public class TypeObjectLimitSpawner<T> : MonoBehaviour where T : HawkNetworkBehaviour,IDestoryGameObject
{
    GUIDComponent guidComponent;

    public void ServerSpawn(AssetReference prefab, Action<T> onSpawned, Vector3? position = null,
        Quaternion? rotation = null,
        HawkConnection owner = null,
        bool bUseChunkSystem = true,
        bool bSendTransform = false,
        bool bCheckChunk = false,
        bool bMarkAsReplaced = true) 
    {
        // On clients nothing spawns, but the callback still receives null so the caller gets an
        // answer.
        if (!HawkNetworkManager.DefaultInstance.IsServer())
        {
            onSpawned?.Invoke(null);
            return;
        }

        // Room is made before spawning: with limit 5 and five removable instances, the first is
        // destroyed, leaving four, so the new one brings the count back to five.
        LimitUpdate();

        // guidComponent is looked up inside LimitUpdate, so this read relies on that call coming
        // first.
        Guid uniqueID = guidComponent.GetGUID();
        NetworkPrefab.SpawnNetworkPrefab(prefab, x =>
        {
            if (x)
            {
                // The tag is what makes this object show up in later LimitUpdate and IsSpawnable
                // counts.
                GUIDComponent component = x.gameObject.AddComponent<GUIDComponent>();
                component.SetGUID(uniqueID);
                // An object that is not a T still exists, but the callback receives null.
                onSpawned?.Invoke(x as T);
            }
            else
            {
                onSpawned?.Invoke(null);
            }
        }, position, rotation, owner, bUseChunkSystem, bSendTransform, bCheckChunk, bMarkAsReplaced);
        
    }
    public void ServerSpawn(GameObject prefab, Action<T> onSpawned, Vector3? position = null,
        Quaternion? rotation = null,
        HawkConnection owner = null,
        bool bUseChunkSystem = true,
        bool bSendTransform = false,
        bool bCheckChunk = false,
        bool bMarkAsReplaced = true)
    {
        if (!HawkNetworkManager.DefaultInstance.IsServer())
        {
            onSpawned?.Invoke(null);
            return;
        }

        LimitUpdate();

        Guid uniqueID = guidComponent.GetGUID();
        NetworkPrefab.SpawnNetworkPrefab(prefab, x =>
        {
            if (x)
            {
                GUIDComponent component = x.gameObject.AddComponent<GUIDComponent>();
                component.SetGUID(uniqueID);
                onSpawned?.Invoke(x as T);
            }
            else
            {
                onSpawned?.Invoke(null);
            }}, position, rotation, owner, bUseChunkSystem, bSendTransform, bCheckChunk, bMarkAsReplaced);
    }

    /// <summary>
    /// Second veto on removal, checked after ShouldDestory; an instance is removed only when both
    /// return true.
    /// </summary>
    public HawkFuncBool<T> onShouldDestory = new HawkFuncBool<T>();

    [SerializeField]
    int limit = 5;
    public void SetLimit(int limit)
    {
        this.limit = limit;
        // Lowering the limit removes instances at once.
        LimitUpdate();
    }

    /// <summary>
    /// Scratch list shared by LimitUpdate and IsSpawnable and cleared by each call.
    /// </summary>
    List<T> objectsCache = new List<T>();

    void LimitUpdate() 
    {
        if (!guidComponent)
        {
            guidComponent = GetComponent<GUIDComponent>();
        }

        Guid uniqueID = guidComponent.GetGUID();
        List<GUIDComponent> components = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(uniqueID);

        objectsCache.Clear();
        for (int i = 0; i < components.Count; i++)
        {
            T component = components[i].GetComponent<T>();
            if (component != null && component.networkObject != null && ShouldDestory(component) && onShouldDestory.Invoke(component))
            {
                objectsCache.Add(component);
            }
        }


        while (objectsCache.Count >= limit) 
        {
            // With a limit of zero or less, the loop condition stays true for an empty list, so
            // this stops it.
            if (objectsCache.Count == 0) 
            {
                break;
            }

            objectsCache[0].DestroyGameObject();
            objectsCache.RemoveAt(0);
            

        }
    }

    public bool IsSpawnable() 
    {
        if (!guidComponent)
        {
            guidComponent = GetComponent<GUIDComponent>();
        }

        Guid uniqueID = guidComponent.GetGUID();
        List<GUIDComponent> components = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(uniqueID);

        objectsCache.Clear();
        for (int i = 0; i < components.Count; i++)
        {
            T component = components[i].GetComponent<T>();
            // This counts every networked instance, even ones the removal checks would protect.
            if (component != null && component.networkObject != null)
            {
                objectsCache.Add(component);
            }
        }

        return objectsCache.Count < limit;
    }

    protected virtual bool ShouldDestory(T instance) {
        return true;
    }
}
