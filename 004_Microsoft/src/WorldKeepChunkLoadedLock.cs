/*
 * Keeps world chunks loaded while the component is enabled. It registers every chunk covered by
 * chunkArea's bounds, or only the object's own chunk when no area is set, with WorldManager,
 * records them, and removes exactly those recorded chunks on disable.
 */
using System.Collections.Generic;
using UnityEngine;

public class WorldKeepChunkLoadedLock : MonoBehaviour
{
   [SerializeField] private BoxBounds chunkArea;

   List<Vector2Int> chunksLoaded;

   private void OnEnable()
   {
      if (UnitySingleton<WorldManager>.Instance)
      {
         if (chunkArea)
         {
            Vector2Int start = WorldManager.WorldToChunkSpace(chunkArea.GetMinPointInside());
            Vector2Int end = WorldManager.WorldToChunkSpace(chunkArea.GetMaxPointInside());

            chunksLoaded = new List<Vector2Int>();
            
            // Per-axis step of ±1 toward the end chunk; Mathf.Sign returns 1 for zero, so equal
            // coordinates still loop once. Example: start (2,5), end (0,5) gives x step -1 and y
            // step 1, which covers (2,5), (1,5) and (0,5).
            int startX = (int)Mathf.Sign(end.x - start.x);
            int endX = (int)Mathf.Sign(end.y - start.y);
            
            for (int i = start.x; i != end.x + startX; i += startX)
            {
               for (int j = start.y; j != end.y + endX; j += endX)
               {
                  var chunk = new Vector2Int(i, j);
                  UnitySingleton<WorldManager>.GetRawInstance().AddKeepChunkLoaded(chunk);
                  chunksLoaded.Add(chunk);
               }
            }
         }
         else
         {
            Vector2Int chunkPos = WorldManager.WorldToChunkSpace(transform.position);
            chunksLoaded = new List<Vector2Int>(1)
            {
               chunkPos
            };
            
            UnitySingleton<WorldManager>.GetRawInstance().AddKeepChunkLoaded(chunkPos);
         }
      }
   }

   private void OnDisable()
   {
      if (UnitySingleton<WorldManager>.InstanceExists && chunksLoaded != null)
      {
         for (int i = 0; i < chunksLoaded.Count; i++)
         {
            UnitySingleton<WorldManager>.GetRawInstance().RemoveKeepChunkLoaded(chunksLoaded[i]);
         }   
      }
      // Cleared so a later disable without a new enable removes nothing twice.
      chunksLoaded = null;
   }
}
