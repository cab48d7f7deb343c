/*
 * Field attribute with no data; it only tags a field.
 */
using UnityEngine;

public class DayNightCycleTimeAttribute : PropertyAttribute
{
    public DayNightCycleTimeAttribute()
    {
    }
}
