/*
 * Opens or closes the ShutterDoor on the same object when the world chunk containing it unloads,
 * as chosen by chunkState. Start converts the position to chunk coordinates once and registers the
 * callback with WorldManager, and OnDestroy unregisters it with the same chunk. The change goes
 * through ServerSetShutterOpen, so it has an effect only on the server.
 */
using UnityEngine;

[RequireComponent(typeof(ShutterDoor))]
public class ShutterDoorChunk : MonoBehaviour
{
    [SerializeField]
    private ShutterDoorChunkState chunkState;

    /// <summary>
    /// Computed once in Start. Moving the object later does not change which chunk's unload is
    /// watched.
    /// </summary>
    private Vector2Int chunk;
    private ShutterDoor shutterDoor;

    public enum ShutterDoorChunkState
    {
        /// <summary>
        /// Leaves the door as it is when the chunk unloads.
        /// </summary>
        None,

        CloseOnUnload,
        OpenOnUnload
    }

    private void Start()
    {
        this.chunk = WorldManager.WorldToChunkSpace(transform.position);

        if(WorldManager.Instance)
        {
            WorldManager.GetRawInstance().AddOnSceneChunkUnloadedCallback(chunk, OnMyChunkUnloaded);
        }
    }

    private void OnDestroy()
    {
        if(WorldManager.InstanceExists)
        {
            WorldManager.GetRawInstance().RemoveOnSceneChunkUnloadedCallback(chunk, OnMyChunkUnloaded);
        }
    }

    private void OnMyChunkUnloaded(Vector2Int chunk)
    {
        // The callback receives the unloaded chunk, so unloads of other chunks are ignored.
        if(chunk == this.chunk)
        {
            if(!shutterDoor)
            {
                // Looked up on first use and cached for later unloads.
                shutterDoor = GetComponent<ShutterDoor>();
            }

            if(shutterDoor)
            {
                switch(chunkState)
                {
                    case ShutterDoorChunkState.CloseOnUnload:
                        if(shutterDoor.IsOpen())
                        {
                            shutterDoor.ServerSetShutterOpen(false);
                        }
                        break;
                    case ShutterDoorChunkState.OpenOnUnload:
                        if(shutterDoor.IsClosed())
                        {
                            shutterDoor.ServerSetShutterOpen(true);
                        }
                        break;
                }
            }
        }
    }
}
