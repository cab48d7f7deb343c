/*
 * A serializable pairing of a holiday with the vegetation LOD renderers that are used for it.
 */
using System;
using UnityEngine;

[Serializable]
internal struct WobblyVegetationRendererHolidayData
{
    public WobblyHoliday wobblyHoliday;

    public WobblyVegetationRendererData data;
}
