/*
 * Maps each WobblySurface value to a skid trail prefab. The serialized layer list is turned into a
 * dictionary on the first lookup, and that dictionary is reused afterwards.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "VehicleSkidTrailData", menuName = "ScriptableObjects/Vehicle/VehicleSkidTrailData", order = 1)]
public class VehicleSkidTrailData : ScriptableObject
{
    [SerializeField]
    private VehicleSkidTrailLayerData[] trailLayerData = default;

    private Dictionary<WobblySurface, TrailRenderer> trailPrefabDic = null;

    /// <summary>
    /// Builds the dictionary only once. A surface listed twice keeps the prefab of its last layer.
    /// This instance does not see edits made to the layer list after the first lookup.
    /// </summary>
    private void Bake()
    {
        if(trailPrefabDic != null)
        {
            return;
        }

        trailPrefabDic = new Dictionary<WobblySurface, TrailRenderer>();
        foreach (VehicleSkidTrailLayerData trailLayer in trailLayerData)
        {
            trailPrefabDic[trailLayer.surface] = trailLayer.trailPrefab;
        }
    }

    /// <summary>
    /// Returns null for a surface that has no layer.
    /// </summary>
    public TrailRenderer GetTrailPrefab(WobblySurface wobblySurface)
    {
        Bake();

        if(trailPrefabDic.TryGetValue(wobblySurface, out TrailRenderer trailRenderer))
        {
            return trailRenderer;
        }
        return null;
    }
}
