using System;
using UnityEngine;

/// <summary>
/// Script for getting terrain layers
/// </summary>
public static class WobblyTerrainSurfaceMaterial
{
    /// <summary>
    /// Returns the splat weights of the single alphamap cell under worldPos, or null when terrain
    /// or its data is missing.
    /// </summary>
    private static float[] GetTextureMix(Terrain terrain, Vector3 worldPos)
    {
        if (!terrain)
        {
            return null;
        }
        
        // Convert the world position to the terrain position
        Vector3 terrainPos = terrain.transform.position;

        TerrainData terrainData = terrain.terrainData;
        if (terrainData == null)
        {
            return null;
        }
        
        // Calculate which number in the alphamap corresponds to the world position on the terrain
        int mapX = (int)(((worldPos.x - terrainPos.x) / terrainData.size.x) * terrainData.alphamapWidth);
        int mapZ = (int)(((worldPos.z - terrainPos.z) / terrainData.size.z) * terrainData.alphamapHeight);
        
        // Clamp the map coordinates to prevent index out of range exceptions
        mapX = Mathf.Clamp(mapX, 0, terrainData.alphamapWidth - 1);
        mapZ = Mathf.Clamp(mapZ, 0, terrainData.alphamapHeight - 1);

        float[,,] splatmapData = terrainData.GetAlphamaps(mapX, mapZ, 1, 1);

        // The third dimension is the layer count, so cellMix has one weight per terrain layer.
        float[] cellMix = new float[splatmapData.GetUpperBound(2) + 1];
        for (int n = 0; n < cellMix.Length; ++n)
            cellMix[n] = splatmapData[0, 0, n];

        return cellMix;
    }

    public static TerrainLayer GetTerrainLayer(Terrain terrain, Vector3 worldPosition)
    {
        try
        {
            float[] mix = GetTextureMix(terrain, worldPosition);
            if (mix == null)
            {
                return null;
            }
            
            // Now loop through the cellMix and find which texture has the most influence at that point on the terrain
            float maxMix = 0f;
            int maxIndex = 0;
            for(int i = 0; i < mix.Length; i++) {
                if(mix[i] > maxMix) {
                    maxIndex = i;
                    maxMix = mix[i];
                }
            }

            // Guards against the alphamap having more entries than terrainLayers, in which case
            // null is returned.
            if (terrain.terrainData.terrainLayers.Length > maxIndex)
            {
                return terrain.terrainData.terrainLayers[maxIndex];
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
        
        return null;
    }
}
