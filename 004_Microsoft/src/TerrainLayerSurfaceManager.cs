/*
 * Keeps a list of TerrainLayersSurfaceData assets, seeded from the serialized array in Start and
 * extendable at runtime. It answers which WobblySurface a terrain layer maps to by asking each
 * registered data in registration order.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Manages unique terrain data
/// </summary>
[DisallowMultipleComponent]
[UnitySingleton(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.ExistsInScene, UnitySingletonAttribute.Type.CreateOnNewGameObject }, true, "", false, true)]
public class TerrainLayerSurfaceManager : UnitySingleton<TerrainLayerSurfaceManager>
{
    [SerializeField] private TerrainLayersSurfaceData[] registerSurfaceDatas;

    private List<TerrainLayersSurfaceData> surfaceDatas = new List<TerrainLayersSurfaceData>();

    private void Start()
    {
        if (registerSurfaceDatas != null && registerSurfaceDatas.Length > 0)
        {
            for (int index = 0; index < registerSurfaceDatas.Length; ++index)
            { 
                RegisterTerrainLayerData(registerSurfaceDatas[index]);
            }
        }
    }

    public void RegisterTerrainLayerData(TerrainLayersSurfaceData surfaceData)
    {
        // Null entries and data already in the list are ignored, so registering the same data
        // twice has no effect.
        if (!surfaceData || surfaceDatas.Contains(surfaceData))
            return;

        surfaceDatas.Add(surfaceData);
    }

    public void UnregisterTerrainLayerData(TerrainLayersSurfaceData surfaceData)
    {
        surfaceDatas.Remove(surfaceData);
    }

    public WobblySurface GetWobblySurface(TerrainLayer terrainLayer)
    {
        WobblySurface wobblySurface = WobblySurface.General;
        foreach (var data in surfaceDatas)
        {
            // The first data that reports a match wins. Because the out argument is always
            // written, General comes back unchanged only when no data is registered; otherwise a
            // miss returns whatever the last data wrote.
            if (data.GetWobblySurface(terrainLayer, out wobblySurface))
            {
                break;
            }
        }

        return wobblySurface;
    }
}
