/*
 * Picks the vegetation rendering data for the current holiday. On first use it builds a lookup
 * from holiday to data, adding the normal data under `None`. `GetRendererData` then uses a scene's
 * holiday override if one is set, otherwise the current holiday, and falls back to the normal data
 * when no entry exists.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class WobblyVegetationRenderer : MonoBehaviour
{
    [SerializeField] private WobblyVegetationRendererData normalData;
    [SerializeField] private WobblyVegetationRendererHolidayData[] holidayDatas;
    /// <summary>
    /// Built lazily by `Bake` and never rebuilt, so later edits to `holidayDatas` are not seen.
    /// </summary>
    private Dictionary<WobblyHoliday, WobblyVegetationRendererData> bakedHoildayData;

    private void Bake()
    {
        if (bakedHoildayData != null)
            return;

        bakedHoildayData = new Dictionary<WobblyHoliday, WobblyVegetationRendererData>(holidayDatas.Length + 1);
        for (int i = 0; i < holidayDatas.Length; i++)
        {
            var holidayData = holidayDatas[i];
            // When holidays repeat, the last entry in the array wins.
            bakedHoildayData[holidayData.wobblyHoliday] = holidayData.data; // we just override the data if we find
                                                                            // another holiday with the same type
        }
        // Added last, so `None` always maps to the normal data, even if a holiday entry used
        // `None`.
        bakedHoildayData[WobblyHoliday.None] = normalData; // Just always add the normal
    }

    public WobblyVegetationRendererData GetRendererData()
    {
        Bake();

        // A scene override, when not null, takes precedence over the current holiday.
        WobblyHoliday wobblyHoliday = HolidaySceneOverride.GetStaticOverrideHoliday() ?? WobblyHolidayScriptableObject.GetCurrentHoliday();
        if (bakedHoildayData.TryGetValue(wobblyHoliday, out WobblyVegetationRendererData data))
            return data;

        return normalData;
    }
}
