/*
 * Decides which light chunks are lit for each local player's camera. Chunks register under their
 * grid cell through AssignChunk. Before a gameplay camera culls, a refresh rebuilds that player's
 * list of nearby chunks if one is due, and their lights are shown. After the camera renders they
 * are hidden again, so each camera lights only the chunks near it. Refreshes come every 0.4
 * seconds or through ForceUpdateChunks.
 */
using System.Collections.Generic;
using HawkNetworking;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

[UnitySingleton(UnitySingletonAttribute.Type.Global, true)]
public class DynamicLightManager : UnitySingleton<DynamicLightManager>
{
    static readonly ProfilerMarker profilerMark_Pre = new ProfilerMarker(ProfilerCategory.Scripts, "DynamicLightManager:OnCameraPreCull");
    static readonly ProfilerMarker profilerMark_Post = new ProfilerMarker(ProfilerCategory.Scripts, "DynamicLightManager:OnCameraPostCull");

    /// <summary>
    /// Several chunk objects can occupy one cell, so each key holds a list; GetOrCreateChunk hands
    /// lights the first one.
    /// </summary>
    Dictionary<Vector2Int, List<DynamicLightChunk>> lightChunks = new Dictionary<Vector2Int, List<DynamicLightChunk>>();

    /// <summary>
    /// For each local player id, the chunks found near that player's camera at the last refresh;
    /// each refresh rebuilds this list.
    /// </summary>
    List<DynamicLightChunk>[] playerLights;

    float timeSinceUpdatedChunks = 0f;
    bool bShouldUpdateChunks = false;

    protected override void Awake()
    {
        base.Awake();

        // Sized by the Rewired player count, so local player ids must stay below it.
        playerLights = new List<DynamicLightChunk>[Rewired.ReInput.players.playerCount];
        for (int i = 0; i < playerLights.Length; i++)
        {
            playerLights[i] = new List<DynamicLightChunk>();
        }
    }

    void OnEnable()
    {
        if (GameplayCameraManager.Instance)
        {
            GameplayCameraManager.Instance.onCameraPreCull.AddCallback(OnCameraPreCull);
            GameplayCameraManager.Instance.onCameraPostRender.AddCallback(OnCameraPostRender);
        }
    }

    void OnDisable()
    {
        if (GameplayCameraManager.InstanceExists)
        {
            GameplayCameraManager.Instance.onCameraPreCull.RemoveCallback(OnCameraPreCull);
            GameplayCameraManager.Instance.onCameraPostRender.RemoveCallback(OnCameraPostRender);
        }
    }

    public void AssignChunk(DynamicLightChunk dynamicLightChunk)
    {
        try
        {
            var chunkPos = dynamicLightChunk.GetChunkPos();

            List<DynamicLightChunk> chunks;
            if (lightChunks.TryGetValue(chunkPos, out chunks))
            {
                chunks.Add(dynamicLightChunk);
            }
            else
            {
                lightChunks.Add(chunkPos, new List<DynamicLightChunk>() { dynamicLightChunk });
            }

            dynamicLightChunk.Hide();
        }
        catch (System.Exception e)
        {
            Debug.LogError(e.ToString());
        }
    }

    public void UnassignChunk(DynamicLightChunk dynamicLightChunk)
    {
        List<DynamicLightChunk> chunks;
        if (lightChunks.TryGetValue(dynamicLightChunk.GetChunkPos(), out chunks))
        {
            chunks.RemoveSwapBack(dynamicLightChunk);
        }
    }

    void Update()
    {
        // On other frames the flag is lowered, so cameras rebuild their lists only on frames where
        // a refresh was raised.
        if (Time.time - timeSinceUpdatedChunks >= 0.4f)
        {
            ForceUpdateChunks();
        }
        else
        {
            bShouldUpdateChunks = false;
        }
    }

    public void ForceUpdateChunks()
    {
        bShouldUpdateChunks = true;
        timeSinceUpdatedChunks = Time.time;
    }

    /// <summary>
    /// Runs before each gameplay camera culls; a camera with no player controller gets no chunks
    /// enabled by this manager.
    /// </summary>
    void OnCameraPreCull(GameplayCamera gameplayCamera)
    {
        using var pr = profilerMark_Pre.Auto();

        var playerController = gameplayCamera.GetPlayerController();
        if (playerController)
        {
            var playerId = playerController.GetLocalPlayerid();

            var currentChunks = playerLights[playerId];
            if (bShouldUpdateChunks)
            {
                UpdateChunks(currentChunks, gameplayCamera.transform.position);
            }

            SetCurrentDynamicLightChunksEnabled(currentChunks, true);
        }
        
    }

    /// <summary>
    /// The same chunks are switched off after the render so they don't carry into the next camera's
    /// render.
    /// </summary>
    void OnCameraPostRender(GameplayCamera gameplayCamera)
    {
        using var pr = profilerMark_Post.Auto();

        var playerController = gameplayCamera.GetPlayerController();
        if (playerController)
        {
            var playerId = playerController.GetLocalPlayerid();

            var currentChunks = playerLights[playerId];
            SetCurrentDynamicLightChunksEnabled(currentChunks, false);
        }
    }

    public void SetCurrentDynamicLightChunksEnabled(List<DynamicLightChunk> chunks, bool bEnabled)
    {
        var chunk_count = chunks.Count;
        if (bEnabled)
        {
            for (int i = 0; i < chunk_count; i++)
            {
                chunks[i].Show();
            }
        }
        else
        {
            for (int i = 0; i < chunk_count; i++)
            {
                chunks[i].Hide();
            }
        }
    }

    public void UpdateChunks(List<DynamicLightChunk> currentChunks, Vector3 position)
    {
        // Search radius in chunks, scaled by the render distance setting.
        float chunk_radius = 2f;

        var graphics_data = SaveGameManager.Instance.GetGraphicsData();
        // Without graphics settings the player's previous list is kept.
        if (graphics_data == null)
            return;

        chunk_radius *= graphics_data.renderDistance;

        // The product is truncated to whole units. For example, a render distance of 1 gives a
        // radius of 2 chunks and a half width of 100. A camera at x 30, z -20 then searches x from
        // -70 to 130 and z from -120 to 80.
        var hSize = Vector2Int.one * (int)(chunk_radius * DynamicLightChunk.ChunkSize);

        // The grid lies in the x-z plane, so the camera's height is ignored.
        var wpos = new Vector2(position.x, position.z);

        var min2D = wpos - hSize;
        var max2D = wpos + hSize;

        var lowestNeighborIndex = WorldManager.WorldToChunkSpace(min2D, DynamicLightChunk.ChunkSize);
        var highestNeighborIndex = WorldManager.WorldToChunkSpace(max2D, DynamicLightChunk.ChunkSize);

        // Cells with no registered chunk add nothing to the rebuilt list.
        currentChunks.Clear();

        for (int x = lowestNeighborIndex.x; x <= highestNeighborIndex.x; ++x)
        {
            for (int y = lowestNeighborIndex.y; y <= highestNeighborIndex.y; ++y)
            {
                var index2 = new Vector2Int(x, y);
                if (lightChunks.TryGetValue(index2, out var vv))
                {
                    currentChunks.AddRange(vv);
                }
            }
        }
    }

    public DynamicLightChunk GetOrCreateChunk(Vector2Int chunkPos)
    {
        if (lightChunks.TryGetValue(chunkPos, out var _chunks) && _chunks.Count > 0)
        {
            return _chunks[0];
        }
        else
        {
            // We assume a chunk exists already, if not we create it at runtime
            GameObject go = new GameObject("[Runtime Generated] Dynamic Light Chunk: " + chunkPos);
            go.transform.parent = transform;
            // The position is set before the component is added. On an active object AddComponent
            // runs Awake, which caches the cell from this position, and OnEnable, which registers
            // the chunk here.
            go.transform.position = WorldManager.ChunkSpaceToWorld(chunkPos, DynamicLightChunk.ChunkSize);

            var chunk = go.AddComponent<DynamicLightChunk>();

            return chunk;
        }
    }


    void OnDrawGizmos()
    {
        // Half of ChunkSize on x and z; with a chunk's transform at its cell corner, the 50-unit
        // cube covers that cell.
        var offset = new Vector3(25f, 0f, 25f);
        if (playerLights != null)
        {
            foreach (var playerLight in playerLights)
            {
                Gizmos.color = new Color(0, 0.5f, 0, 0.5f);

                for (int i = 0; i < playerLight.Count; i++)
                {
                    if (playerLight[i])
                    {
                        Gizmos.DrawCube(playerLight[i].transform.position + offset, Vector3.one * DynamicLightChunk.ChunkSize);
                    }
                }
            }
        }


    }
}
