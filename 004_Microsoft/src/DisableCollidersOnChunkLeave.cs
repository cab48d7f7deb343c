/*
 * Turns the solid (non-trigger) colliders of an object and its children on while the world chunk
 * it sits in is loaded, and off while that chunk is unloaded. Awake caches the colliders, reads
 * the starting chunk from the required WorldDynamicObject, subscribes to its chunk changes and
 * checks that chunk at once. OnEnable and OnDisable subscribe to and unsubscribe from
 * WorldManager's chunk load and unload events. Every path ends in OnSceneChunkLoaded or
 * OnSceneChunkUnloaded, which act only when the given chunk equals the stored chunkPosition.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(WorldDynamicObject))]
public class DisableCollidersOnChunkLeave : MonoBehaviour
{
    /// <summary>
    /// Filled once in Awake, so colliders added to the hierarchy later are never toggled; destroyed
    /// entries are skipped by the truthiness check in the loops.
    /// </summary>
    private List<Collider> colliderCache = new List<Collider>();

    private Vector2Int chunkPosition;

    private void Awake()
    {
        GetComponentsInChildren(colliderCache);

        WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();
        if (worldDynamicObject)
        {
            this.chunkPosition = worldDynamicObject.GetCurrentChunkPosition();
            worldDynamicObject.onChangedChunkPosition += OnChangedChunkPosition;

            // Passing the same chunk as both previous and new forces an immediate IsChunkLoaded
            // check, so the object starts in the right state without waiting for a load event.
            OnChangedChunkPosition(worldDynamicObject, this.chunkPosition, this.chunkPosition);
        }
    }

    private void OnEnable()
    {
        if (UnitySingleton<WorldManager>.Instance)
        {
            UnitySingleton<WorldManager>.Instance.onSceneChunkLoaded += OnSceneChunkLoaded;
            UnitySingleton<WorldManager>.Instance.onSceneChunkUnloaded += OnSceneChunkUnloaded;
        }
    }

    private void OnDisable()
    {
        if (UnitySingleton<WorldManager>.InstanceExists)
        {
            UnitySingleton<WorldManager>.Instance.onSceneChunkLoaded -= OnSceneChunkLoaded;
            UnitySingleton<WorldManager>.Instance.onSceneChunkUnloaded -= OnSceneChunkUnloaded;
        }
    }

    private void OnSceneChunkLoaded(Vector2Int chunkPosition)
    {
        if (this.chunkPosition == chunkPosition)
        {
            for (int i = 0; i < colliderCache.Count; i++)
            {
                // Trigger colliders are left as they are, so only solid contact is switched off.
                if (colliderCache[i] && colliderCache[i].isTrigger == false)
                {
                    colliderCache[i].enabled = true;
                }
            }
        }
    }

    private void OnSceneChunkUnloaded(Vector2Int chunkPosition)
    {
        if (this.chunkPosition == chunkPosition)
        {
            for (int i = 0; i < colliderCache.Count; i++)
            {
                if (colliderCache[i] && colliderCache[i].isTrigger == false)
                {
                    colliderCache[i].enabled = false;
                }
            }
        }
    }

    private void OnChangedChunkPosition(WorldDynamicObject worldDynamicObject, Vector2Int previousChunkPosition, Vector2Int newChunkPosition)
    {
        // Stored before the check so later load and unload events compare against the new chunk;
        // with no WorldManager instance the colliders keep their current state.
        this.chunkPosition = newChunkPosition;
        
        if (UnitySingleton<WorldManager>.Instance)
        {
            if (UnitySingleton<WorldManager>.Instance.IsChunkLoaded(newChunkPosition))
            {
                OnSceneChunkLoaded(newChunkPosition);
            }
            else
            {
                OnSceneChunkUnloaded(newChunkPosition);
            }
        }
    }
}
