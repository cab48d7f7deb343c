/*
 * Groups the lights in one square cell of the world grid so they can be switched together. A chunk
 * registers with DynamicLightManager under its cell when enabled and unregisters when disabled.
 * The manager calls Show and Hide around each camera render.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class DynamicLightChunk : MonoBehaviour
{
    /// <summary>
    /// Side of a cell in world units, used by DynamicLight and DynamicLightManager for their grid
    /// conversions.
    /// </summary>
    public const int ChunkSize = 50;

    [SerializeField, HawkReadOnly]
    List<DynamicLight> lights = new List<DynamicLight>();

    Vector2Int chunkPos;

    void Awake()
    {
        // The cell is computed once here, and later GetChunkPos calls return this cached value.
        // AssignChunk and UnassignChunk therefore use the same key even if the chunk moves.
        chunkPos = GetChunkPos(true);
    }

    void OnEnable()
    {
        UnitySingleton<DynamicLightManager>.Instance.AssignChunk(this);
    }

    void OnDisable()
    {
        if (UnitySingleton<DynamicLightManager>.InstanceExists)
        {
            UnitySingleton<DynamicLightManager>.GetRawInstance().UnassignChunk(this);
        }
    }

    public void Show()
    {
        if (lights != null)
        {
            // Walks backward so that removing a destroyed light doesn't skip the entry after it;
            // Hide does the same.
            for (int i = lights.Count - 1; i >= 0; i--)
            {
                if (lights[i].IsDestroyed() == false)
                {
                    lights[i].SetLightEnabled(true);
                }
                else
                {
                    lights.RemoveAt(i);
                }
            }
        }
    }

    public void Hide()
    {
        if (lights != null)
        {
            for (int i = lights.Count - 1; i >= 0; i--)
            {
                if (lights[i].IsDestroyed() == false)
                {
                    lights[i].SetLightEnabled(false);
                }
                else
                {
                    lights.RemoveAt(i);
                }
            }
        }
    }

    public void AddLight(DynamicLight dynamicLight)
    {
        lights.Add(dynamicLight);
    }

    public void RemoveLight(DynamicLight dynamicLight)
    {
        lights.RemoveSwapBack(dynamicLight);
    }

    public Vector2Int GetChunkPos(bool bRecalculate = false)
    {
        if (bRecalculate)
        {
            chunkPos = WorldManager.WorldToChunkSpace(transform.position, ChunkSize);
        }

        return chunkPos;
    }
}
