/*
 * Holds addressable references to vehicle prefabs. Find maps a vehicle GUID to its prefab through
 * VehicleManager, but only when this list has that prefab, and GetRandom picks one reference
 * uniformly.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(fileName = "Vehicles", menuName = "ScriptableObjects/Data/Vehicles", order = 1)]
public class VehiclesScriptableObject : ScriptableObject
{
    [SerializeField] private AssetReference[] vehiclePrefabReferences;

    public AssetReference[] GetVehiclePrefabs()
    {
        return vehiclePrefabReferences;
    }

    public AssetReference Find(System.Guid vehicleGuid)
    {
        VehicleAssetReference assetRef = UnitySingleton<VehicleManager>.Instance.GetVehicleReference(vehicleGuid);

        // Matching is by AssetGUID, so a vehicle the manager knows but whose prefab is not listed
        // here yields null.
        if (assetRef != null)
        {
            for (int i = 0; i < vehiclePrefabReferences.Length; i++)
            {
                if (vehiclePrefabReferences[i].AssetGUID == assetRef.prefab.AssetGUID)
                {
                    return assetRef.prefab;
                }
            }
        }
        return null;
    }

    public AssetReference GetRandom()
    {
        // An unset or empty list returns null.
        if (vehiclePrefabReferences == null || vehiclePrefabReferences.Length == 0)
        {
            return null;
        }

        return vehiclePrefabReferences[Random.Range(0, vehiclePrefabReferences.Length)];
    }
}
