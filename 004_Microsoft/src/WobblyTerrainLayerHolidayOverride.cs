/*
 * Applies its layer override to a terrain only when the current holiday matches its own and both
 * the terrain and the override data exist.
 */
using System;

using UnityEngine;

[Serializable]
public class WobblyTerrainLayerHolidayOverride
{
    [SerializeField] private WobblyHoliday wobblyHoliday;

    [SerializeField] private WobblyTerrainLayerOverridesData terrainLayerOverride;

    public void Apply(Terrain terrain)
    {
        if (WobblyHolidayScriptableObject.GetCurrentHoliday() == wobblyHoliday && terrain && terrainLayerOverride)
        {
            terrainLayerOverride.Apply(terrain);
        }
    }
}
