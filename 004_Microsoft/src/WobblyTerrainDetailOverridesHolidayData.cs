/*
 * Serializable pairing of a holiday with the detail override data used for it.
 */
using System;

using UnityEngine;

[Serializable]
public class WobblyTerrainDetailOverridesHolidayData
{
    public WobblyHoliday wobblyHoliday;
    public WobblyTerrainDetailOverridesData overrideData;
}
