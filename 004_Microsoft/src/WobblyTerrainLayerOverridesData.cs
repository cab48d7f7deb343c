/*
 * Swaps terrain layers for replacements. Each enabled TerrainLayerOverride replaces every slot
 * holding currentLayer with replaceLayer, and the overrides are applied in array order to the
 * terrain's layer array.
 */
using UnityEngine;

[System.Serializable]
public class TerrainLayerOverride
{
    public TerrainLayer currentLayer;
    public TerrainLayer replaceLayer;
    public bool bEnabled = true;

    public void Apply(TerrainLayer[] layers)
    {
        if(bEnabled)
        {
            for(int i = 0; i < layers.Length; i++)
            {
                if(layers[i] == currentLayer)
                {
                    layers[i] = replaceLayer;
                }
            }
        }
    }
}

[CreateAssetMenu(fileName = "TerrainLayerOverrides", menuName = "ScriptableObjects/Data/TerrainLayerOverrides", order = 1)]
public class WobblyTerrainLayerOverridesData : ScriptableObject
{
    [SerializeField]
    private TerrainLayerOverride[] layerOverrides;

    public void Apply(Terrain terrain)
    {
        // terrainLayers returns a copy, so it is edited, then assigned back before Flush.
        var layers = terrain.terrainData.terrainLayers;

        foreach(var layer in layerOverrides)
        {
            layer.Apply(layers);
        }

        terrain.terrainData.terrainLayers = layers;
        terrain.Flush();
    }
}
