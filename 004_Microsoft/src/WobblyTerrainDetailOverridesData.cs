/*
 * Applies per-texture color overrides to a terrain's detail prototypes, and can attach a
 * NatureRenderer to a WobblyTerrain's terrain. ApplyDetailOverrides matches each enabled override
 * to prototypes by texture, writes its colors, then writes the array back. ApplyNatureMode
 * configures a NatureRenderer only in play mode, and only when natureMode selects it.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;
using VisualDesignCafe.Rendering.Nature;

[System.Serializable]
public class TerrainDetailOverride
{
    public Texture2D associatedTexture;
    public bool bEnabled = true;
    public Color detailHealthyColor = Color.white;
    public Color detailDryColor = Color.white;
}

[CreateAssetMenu(fileName = "TerrainDetailOverrides", menuName = "ScriptableObjects/Data/TerrainDetailOverrides", order = 1)]
public class WobblyTerrainDetailOverridesData : ScriptableObject
{
    public enum WobblyTerrainNatureMode
    {
        UnityMode = 0,
        NatureRenderer = 1
    };

    [SerializeField]
    private WobblyTerrainNatureMode natureMode;
    [SerializeField]
    private TerrainDetailOverride[] overrides;

    public void ApplyDetailOverrides(Terrain terrain)
    {
        if (overrides != null)
        {
            // terrainData.detailPrototypes returns a copy, so the edits below only take effect
            // once the array is assigned back.
            var detailPrototypes = terrain.terrainData.detailPrototypes;

            foreach (var detailPrototype in detailPrototypes)
            {
                foreach (var o in overrides)
                {
                    // When several enabled overrides share a texture, the last one in the array
                    // wins.
                    if (o.bEnabled && o.associatedTexture == detailPrototype.prototypeTexture)
                    {
                        detailPrototype.dryColor = o.detailDryColor;
                        detailPrototype.healthyColor = o.detailHealthyColor;
                    }
                }
            }

            terrain.terrainData.detailPrototypes = detailPrototypes;
            // The grass tint is set whenever an overrides array exists, even if nothing matched.
            terrain.terrainData.wavingGrassTint = Color.white * 0.7f;
        }
    }
    public void ApplyNatureMode(WobblyTerrain wobblyTerrain)
    {
        if(!Application.isPlaying)
        {
            return;
        }

        if (!wobblyTerrain.GetTerrain())
        {
            return;
        }

        var terrain = wobblyTerrain.GetTerrain();

        if (natureMode == WobblyTerrainNatureMode.NatureRenderer)
        {
            var nature = terrain.gameObject.GetOrAddComponent<NatureRenderer>();
            nature.GrassShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            nature.DetailDistance = wobblyTerrain.GetDetailDistance();
            nature.RefreshDelayed(NatureRenderer.RefreshFlags.RenderHoles, 1);
        }
    }
}
