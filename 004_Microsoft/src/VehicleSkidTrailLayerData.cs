/*
 * A serializable entry that pairs a surface type with the trail renderer prefab used for skids on
 * it.
 */
using System;
using UnityEngine;

[Serializable]
public struct VehicleSkidTrailLayerData
{
    public WobblySurface surface;
    public TrailRenderer trailPrefab;
}
