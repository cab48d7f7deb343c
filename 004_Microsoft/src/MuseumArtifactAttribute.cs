/*
 * Data-free field attribute that only tags the field it marks.
 */
using UnityEngine;

public class MuseumArtifactAttribute : PropertyAttribute
{
    public MuseumArtifactAttribute()
    {
    }
}
