/*
 * Swaps renderers in a LODGroup for a holiday. When ApplyHoliday runs, each group whose holiday
 * equals the current one replaces the renderer lists of its chosen LOD levels; groups for other
 * holidays leave the LODGroup untouched. Each replacement reads the current LODs, changes one
 * level and writes the whole array back.
 */
using System;
using UnityEngine;

[Serializable]
internal class HolidayLODData
{
    [SerializeField]
    private int lodIndex;
    [SerializeField]
    private Renderer[] renderers;

    public void Apply(LODGroup lodGroup)
    {
        // LOD is a struct held in the array GetLODs returns, so the change takes effect only after
        // SetLODs.
        LOD[] LODs = lodGroup.GetLODs();
        // For example, a lodIndex of 2 needs at least three levels; otherwise an error is logged
        // and nothing changes.
        if(LODs != null && LODs.Length > 0 && lodIndex < LODs.Length)
        {
            LODs[lodIndex].renderers = renderers;
            lodGroup.SetLODs(LODs);
        }
        else
        {
            Debug.LogError("There isn't enough lods in " + lodGroup.name);
        }
    }
}
[Serializable]
internal class HolidayLODDataGroup
{
    [SerializeField]
    private WobblyHoliday wobblyHoliday;
    [SerializeField]
    private HolidayLODData[] lODDatas;

    public void Apply(LODGroup lodGroup, WobblyHoliday currentHoliday)
    {
        // Only the group for the current holiday applies its renderers.
        if (wobblyHoliday == currentHoliday)
        {
            if(lODDatas != null)
            {  
                foreach (HolidayLODData lODData in lODDatas)
                {
                    lODData.Apply(lodGroup);
                }
            }
        }
    }
}

public class HolidayLODs : MonoBehaviour,IHolidayCallback
{
    [SerializeField]
    private LODGroup lodGroup;
    [SerializeField]
    private HolidayLODDataGroup[] holidayGroups;

    public void ApplyHoliday(WobblyHoliday currentHoliday)
    {
        if (lodGroup && holidayGroups != null)
        {
            foreach (HolidayLODDataGroup group in holidayGroups)
            {
                group.Apply(lodGroup, currentHoliday);
            }
        }
    }
}
