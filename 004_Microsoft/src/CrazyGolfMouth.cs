/*
 * Opens and closes an AutomaticSingleDoor over and over, flipping its state every
 * timeTillDoorToggle seconds from Update, on the server only. It also follows the world chunk it
 * starts in. While that chunk is loaded, its HawkTransformSync is on and the server runs Update;
 * while the chunk is unloaded, both stop.
 */
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
public class CrazyGolfMouth : HawkNetworkSubBehaviour
{
    [SerializeField]
    private float timeTillDoorToggle = 1f;
    
    [SerializeField]
    private AutomaticSingleDoor singleDoor;

    /// <summary>
    /// Time of the last toggle. Because it starts at 0, the first toggle happens once game time
    /// reaches timeTillDoorToggle.
    /// </summary>
    private float time;

    private HawkTransformSync transformSync;

    /// <summary>
    /// Computed once at start. OnDestroy unregisters using this same key, so it must not be
    /// recomputed if the object moves.
    /// </summary>
    private Vector2Int chunkPosition;
    
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // Clients never run Update. The chunk check below can still switch the server's state.
        enabled = networkObject.IsServer();
        
        chunkPosition = WorldManager.WorldToChunkSpace(transform.position);
        transformSync = GetComponent<HawkTransformSync>();
        if (UnitySingleton<WorldManager>.Instance)
        {
            UnitySingleton<WorldManager>.Instance.AddOnSceneChunkLoadedCallback(chunkPosition, ChunkLoaded);
            UnitySingleton<WorldManager>.Instance.AddOnSceneChunkUnloadedCallback(chunkPosition, ChunkUnloaded);

            // Brings sync and Update in line with the chunk's state at start, instead of waiting
            // for a callback.
            if (UnitySingleton<WorldManager>.Instance.IsChunkLoaded(chunkPosition))
            {
                ChunkLoaded(chunkPosition);
            } else{
                ChunkUnloaded(chunkPosition);
            }
        }
    }

    private void OnDestroy()
    {
        if (UnitySingleton<WorldManager>.Instance)
        {
            UnitySingleton<WorldManager>.Instance.RemoveOnSceneChunkLoadedCallback(chunkPosition, ChunkLoaded);
            UnitySingleton<WorldManager>.Instance.RemoveOnSceneChunkUnloadedCallback(chunkPosition, ChunkUnloaded);
        }
    }

    private void ChunkLoaded(Vector2Int chunkPos){
        if (transformSync)
        {
            transformSync.SetSyncEnabled(true);
        }

        if (networkObject.IsServer())
        {
            enabled = true;
        }
    }
    
    private void ChunkUnloaded(Vector2Int chunkPos){
        if (transformSync)
        {
            transformSync.SetSyncEnabled(false);
        }

        if (networkObject.IsServer())
        {
            enabled = false;
        }
    }
    
    private void Update()
    {
        // Returns on clients, and whenever networkObject has not been set.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        
        if (Time.time - time < timeTillDoorToggle)
        {
            return;
        }

        time = Time.time;
        
        // With timeTillDoorToggle at 1, the door flips about once per second: open for one second,
        // closed for the next.
        if (singleDoor.IsOpen())
        {
            singleDoor.CloseDoor();
        }
        else
        {
            singleDoor.OpenDoor();
        }
    }
}
