/*
 * Makes chunks visible to each gameplay camera only while that camera draws. RenderChunks register
 * under a chunk coordinate and are hidden on entry. Every fourth frame, each camera's list is
 * rebuilt from the chunks in a square around the camera's chunk. Before that camera culls, those
 * chunks' renderers are enabled; after it renders, they are disabled again. With several cameras,
 * each one therefore draws only the chunks near it. Lists are keyed by camera instance ID and
 * created and removed through the camera manager's callbacks.
 */
using System.Collections.Generic;
using UnityEngine;


[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, false)]
public class RenderChunkSystem : UnitySingleton<RenderChunkSystem>
{
    /// <summary>
    /// Measured in chunks. Because the loops stop before max, the square runs from -3 to +2 around
    /// the camera's chunk, giving 6 by 6, or 36 chunks.
    /// </summary>
    private int VisibleChunkDistance = 3;

    private Dictionary<Vector2Int, List<RenderChunk>> renderableChunks = new Dictionary<Vector2Int, List<RenderChunk>>();
    private Dictionary<int, List<RenderChunk>> visibleChunks = new Dictionary<int, List<RenderChunk>>();

    private void OnEnable()
    {
        // Stale lists are dropped before the existing cameras register again. Without this, Add
        // would throw for cameras left over from before.
        visibleChunks.Clear();
        if (UnitySingleton<GameplayCameraManager>.Instance)
        {
            UnitySingleton<GameplayCameraManager>.Instance.IterateGameplayCameras(OnCameraAssigned);
            UnitySingleton<GameplayCameraManager>.Instance.onCameraPreCull.AddCallback(OnCameraPreCull);
            UnitySingleton<GameplayCameraManager>.Instance.onCameraAssigned.AddCallback(OnCameraAssigned);
            UnitySingleton<GameplayCameraManager>.Instance.onCameraUnassigned.AddCallback(OnCameraUnassigned);
            UnitySingleton<GameplayCameraManager>.Instance.onCameraPostRender.AddCallback(OnCameraPostRender);
        }
    }

    private void OnDisable()
    {
        if (UnitySingleton<GameplayCameraManager>.InstanceExists)
        {
            UnitySingleton<GameplayCameraManager>.Instance.onCameraPreCull.RemoveCallback(OnCameraPreCull);
            UnitySingleton<GameplayCameraManager>.Instance.onCameraAssigned.RemoveCallback(OnCameraAssigned);
            UnitySingleton<GameplayCameraManager>.Instance.onCameraUnassigned.RemoveCallback(OnCameraUnassigned);
            UnitySingleton<GameplayCameraManager>.Instance.onCameraPostRender.RemoveCallback(OnCameraPostRender);
        }
    }


    private void Update()
    {
        // Rebuilds every fourth frame. Between rebuilds, each camera keeps using its last list.
        if (Time.frameCount % 4 == 0 && UnitySingleton<GameplayCameraManager>.Instance)
        {
            List<GameplayCamera> gameplayCameras = UnitySingleton<GameplayCameraManager>.Instance.GetCameras();

            foreach (var camera in gameplayCameras)
            {
                if (camera)
                {
                    int id = camera.GetInstanceID();

                    // Only cameras registered through OnCameraAssigned have a list, and any others
                    // are skipped.
                    if (visibleChunks.TryGetValue(id, out var visibleChunk))
                    {
                        visibleChunk.Clear();

                        Vector2Int chunkPosition = WorldManager.WorldToChunkSpace(camera.transform.position);

                        // For example, a camera in chunk (10, 4) covers x from 7 to 12 and y from
                        // 1 to 6.
                        Vector2Int min = chunkPosition - Vector2Int.one * VisibleChunkDistance;
                        Vector2Int max = chunkPosition + Vector2Int.one * VisibleChunkDistance;

                        for (int i = min.x; i < max.x; i++)
                        {
                            for (int j = min.y; j < max.y; j++)
                            {
                                Vector2Int chunk = new Vector2Int(i, j);

                                if (renderableChunks.TryGetValue(chunk, out var gameplayRenderChunks))
                                {
                                    visibleChunk.AddRange(gameplayRenderChunks);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    private void OnCameraAssigned(GameplayCamera gameplayCamera)
    {
        int cameraId = gameplayCamera.GetInstanceID();
        // Dictionary.Add throws if this camera's ID is already present.
        visibleChunks.Add(cameraId, new List<RenderChunk>());
    }

    private void OnCameraUnassigned(GameplayCamera gameplayCamera)
    {
        int cameraId = gameplayCamera.GetInstanceID();
        visibleChunks.Remove(cameraId);
    }

    private void OnCameraPreCull(GameplayCamera gameplayCamera)
    {
        int cameraId = gameplayCamera.GetInstanceID();
        
        if (visibleChunks.TryGetValue(cameraId, out var visibleChunk))
        {
            for (int i = 0, len = visibleChunk.Count; i < len; i++)
            {
                // ReferenceEquals tests only for a true null reference, not for a destroyed Unity
                // object. The chunk's own IsDestroyed flag is checked as well.
                if (!ReferenceEquals(visibleChunk[i], null) && !visibleChunk[i].IsDestroyed())
                {
                    // This switch on is paired with the switch off in OnCameraPostRender, so the
                    // renderers are on only while this camera draws.
                    visibleChunk[i].SetVisible(true);
                }
            }
        }
    }

    private void OnCameraPostRender(GameplayCamera gameplayCamera)
    {
        int cameraId = gameplayCamera.GetInstanceID();

        if (visibleChunks.TryGetValue(cameraId, out var visibleChunk))
        {
            for (int i = 0, len = visibleChunk.Count; i < len; i++)
            {
                if (!ReferenceEquals(visibleChunk[i], null) && !visibleChunk[i].IsDestroyed())
                {
                    visibleChunk[i].SetVisible(false);
                }
            }
        }
    }



    /// <summary>
    /// The first chunk at a coordinate creates that coordinate's list, and later ones join it.
    /// </summary>
    public void Assign(RenderChunk renderChunk, Vector2Int chunkPosition)
    {
        if (renderableChunks.TryGetValue(chunkPosition, out var gameplayRenderChunks))
        {
            gameplayRenderChunks.Add(renderChunk);
        }
        else
        {
            var newList = new List<RenderChunk>();
            newList.Add(renderChunk);

            renderableChunks.Add(chunkPosition, newList);
        }

        // Forced, because a new chunk's flag already reads false. Without bForce its renderers
        // would keep their current enabled state.
        renderChunk.SetVisible(false, true);
    }

    public void Unassign(RenderChunk renderChunk, Vector2Int chunkPosition)
    {
        if (renderableChunks.TryGetValue(chunkPosition, out var renderChunks))
        {
            if (renderChunks.Remove(renderChunk))
            {
                // Coordinates whose last chunk leaves are removed, so the dictionary holds only
                // occupied chunks.
                if (renderChunks.Count == 0)
                {
                    renderableChunks.Remove(chunkPosition);
                }
            }
        }
    }
}
