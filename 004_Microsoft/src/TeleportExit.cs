/*
 * Spawns a player at spawnPoint once the world around it is ready. Respawn runs a local coroutine.
 * It places a temporary WorldKeepChunkLoadedLock object at the spawn point, waits for that chunk's
 * scene to load, and lets the terrain manager update and finish loading. Only then does it ask the
 * gamemode to spawn the character.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(GUIDComponent))]
public class TeleportExit : MonoBehaviour
{
    [SerializeField]
    private PlayerCharacterSpawnPoint spawnPoint;

    public void Respawn(PlayerController playerController, Action<PlayerCharacter> onSpawned = null, bool bOwnerFocus = true)
    {
        if(!playerController)
        {
            return;
        }
        StartCoroutine(RespawnEnumerator());

        IEnumerator RespawnEnumerator()
        {
            if (spawnPoint)
            {
                // The lock object is scheduled for destruction after 10 s. After the waits, a 1 s
                // destruction is scheduled as well, and whichever comes first removes it.
                GameObject chunkLoader = new GameObject("TeleportExit - Chunk loader");
                chunkLoader.transform.position = spawnPoint.transform.position;
                chunkLoader.gameObject.AddComponent<WorldKeepChunkLoadedLock>();
                UnityEngine.Object.Destroy(chunkLoader, 10.0f);

                var chunkPos = WorldManager.WorldToChunkSpace(spawnPoint.transform.position);
                if (WorldManager.Instance)
                {
                    // Waits frame by frame with no timeout until the chunk's scene is loaded.
                    while (!WorldManager.Instance.IsSceneChunkLoaded(chunkPos))
                    {
                        yield return null;
                    }
                }

                if (WobblyTerrainManager.Instance)
                {
                    // One frame passes before and after UpdateTerrains, and then the coroutine
                    // waits until HasFinishedLoadingTerrain returns true.
                    yield return null;

                    WobblyTerrainManager.Instance.UpdateTerrains();

                    yield return null;

                    yield return new WaitUntil(WobblyTerrainManager.Instance.HasFinishedLoadingTerrain);

                    yield return null;
                }

                if (chunkLoader)
                {
                    UnityEngine.Object.Destroy(chunkLoader, 1.0f);
                }
            }

            // Without a spawn point, nothing spawns and onSpawned is never called.
            if (spawnPoint)
            {
                BaseGamemode gamemode = GameInstance.Instance.GetGamemode();
                if (gamemode)
                {
                    gamemode.SpawnPlayerCharacter(playerController, onSpawned, this.spawnPoint, bOwnerFocus);
                }
            }
        }
    }
}
