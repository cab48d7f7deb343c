/*
 * Lookup table, set in the inspector, that maps terrain layers to WobblySurface values.
 */
using System;
using UnityEngine;

[Serializable]
public class TerrainLayerSurface
{
    public TerrainLayer terrainLayer;
    public WobblySurface wobblySurface;
}

[CreateAssetMenu(fileName = "TerrainLayersSurfaceData", menuName = "ScriptableObjects/Data/TerrainLayersSurfaceData", order = 1)]
public class TerrainLayersSurfaceData : ScriptableObject
{
    [SerializeField] private TerrainLayerSurface[] terrainLayerSurfaces;

    /// <summary>
    /// Returns true with the surface of the first entry whose layer equals the given one. A null
    /// layer, a null table or no match returns false and leaves surface at General, and null
    /// entries are skipped.
    /// </summary>
    public bool GetWobblySurface(TerrainLayer terrainLayer, out WobblySurface surface)
    {
        surface = WobblySurface.General;
        if(terrainLayer == null)
        {
            return false;
        }
        if(terrainLayerSurfaces == null)
        {
            return false;
        }
        TerrainLayerSurface terrainLayerSurface = Array.Find(terrainLayerSurfaces, x => x != null && x.terrainLayer == terrainLayer);
        if(terrainLayerSurface != null)
        {
            surface = terrainLayerSurface.wobblySurface;
            return true;
        }
        return false;
    }
}
