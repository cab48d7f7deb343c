/*
 * VehicleAssetReference holds a guid string and a prefab reference, and parses the string into
 * vehicleGuid after Unity deserializes it. AllVehiclesAssetReferences builds, on first lookup, two
 * dictionaries over its array: one keyed by vehicle Guid and one by the prefab's AssetGUID.
 * Lookups by prefab, by Guid and by Guid string all go through them and return null when nothing
 * matches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

[Serializable]
public class VehicleAssetReference : ISerializationCallbackReceiver {
    public string guidStr;
    public AssetReference prefab;

    [NonSerialized]
    public Guid vehicleGuid;


    /// <summary>
    /// A failed parse leaves vehicleGuid as Guid.Empty, so every vehicle with a bad or missing guid
    /// string shares that one key.
    /// </summary>
    public void OnAfterDeserialize() {
        Guid.TryParse(guidStr, out vehicleGuid);
    }

    public void OnBeforeSerialize() {
        
    }
}

[CreateAssetMenu(fileName = "AllVehiclesAssetReferences", menuName = "ScriptableObjects/Data/AllVehiclesAssetReferences", order = 1)]
public class AllVehiclesAssetReferences : ScriptableObject {
    [SerializeField]
    private VehicleAssetReference[] vehicleAssetReferences;

    private Dictionary<Guid, VehicleAssetReference> vehiclesDicByVehicleGuid = null;
    private Dictionary<string, VehicleAssetReference> vehiclesDicByAssetID = null;

    /// <summary>
    /// Duplicates are skipped silently and the first array entry wins. For example, two entries
    /// with unparseable guid strings both map to Guid.Empty, and only the first is returned by
    /// GetVehicle(Guid.Empty).
    /// </summary>
    private void Bake() {
        if (null != vehiclesDicByVehicleGuid) {
            return;
        }
        
        vehiclesDicByVehicleGuid = new Dictionary<Guid, VehicleAssetReference>(vehicleAssetReferences.Length);
        vehiclesDicByAssetID = new Dictionary<string, VehicleAssetReference>(vehicleAssetReferences.Length);
     
        foreach (VehicleAssetReference vehicle in vehicleAssetReferences) {
            if (!vehiclesDicByVehicleGuid.ContainsKey(vehicle.vehicleGuid)) {
                vehiclesDicByVehicleGuid.Add(vehicle.vehicleGuid, vehicle);
            }
            
            if (!vehiclesDicByAssetID.ContainsKey(vehicle.prefab.AssetGUID)) {
                vehiclesDicByAssetID.Add(vehicle.prefab.AssetGUID, vehicle);
            }
        }
    }

    public VehicleAssetReference GetVehicle(AssetReference vehiclePrefab) {
        Bake();
        if (vehiclesDicByAssetID.TryGetValue(vehiclePrefab.AssetGUID, out VehicleAssetReference vehicleAssetReference)) {
            return vehicleAssetReference;
        }
        return null;
    }
    
    /// <summary>
    /// A string that does not parse returns null without baking.
    /// </summary>
    public VehicleAssetReference GetVehicle(string vehicleGuid) {
        if (Guid.TryParse(vehicleGuid, out Guid guid)) {
            return GetVehicle(guid);
        }
        return null;
    }

    public VehicleAssetReference GetVehicle(Guid vehicleGuid) {
        Bake();
        if (vehiclesDicByVehicleGuid.TryGetValue(vehicleGuid, out VehicleAssetReference vehicleAssetReference)) {
            return vehicleAssetReference;
        }
        return null;
    }

    /// <summary>
    /// Returns the serialized array itself.
    /// </summary>
    public VehicleAssetReference[] GetAllVehicleReferences() {
        return vehicleAssetReferences;
    }
}
