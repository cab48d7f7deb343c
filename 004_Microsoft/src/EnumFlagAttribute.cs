using UnityEngine;

/// <summary>Shows an enum field in the inspector as a multi-select flags field.</summary>
public class EnumFlagAttribute : PropertyAttribute
{
    public EnumFlagAttribute()
    {
    }
}
