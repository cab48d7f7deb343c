/*
 * Keeps the vehicles a player has unlocked, each stored as a GUID plus exported customisation
 * data, and persists that list in the save. A PlayerVehicle is matched to its record through its
 * GUIDComponent, so a vehicle without one is never added, updated or found. PostLoad repairs a
 * null list and removes records with an empty GUID. Unlocking captures the customisation once;
 * UpdateCustomizeData refreshes it later.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class VehicleData
{
    public Guid VehicleID;

    public VehicleCustomizeDataBase CustomizeData = new VehicleCustomizeDataBase();

    public VehicleData() { }

    public bool IsValid()
    {
        return Guid.Empty != VehicleID;
    }
}
[System.Serializable]
public class PlayerVehiclesData : ISaveGame
{
    public List<VehicleData> Vehicles = new List<VehicleData>();

    public void Default()
    {
    }

    public void PreSave()
    {
    }

    public void PostLoad()
    {
        if (Vehicles == null) Vehicles = new List<VehicleData>();

        RemoveInvalidVehicles();
    }

    private void RemoveInvalidVehicles()
    {
        Vehicles.RemoveAll(x => !x.IsValid());
    }

    public void UnlockVehicle(PlayerVehicle playerVehicle)
    {
        if (!playerVehicle) return;

        if (!IsVehicleUnlocked(playerVehicle))
        {
            GUIDComponent guid = playerVehicle.GetGUIDComponent();
            if (guid)
            {
                var vehicleCustomize = playerVehicle.GetVehicleCustomize();

                // Without a customise component, the record stores null CustomizeData, replacing
                // the instance created by VehicleData's field initialiser.
                var customizeData = vehicleCustomize ? vehicleCustomize.ExportVehicleCustomizeData() : null;

                Vehicles.Add(
                    new VehicleData()
                    {
                        VehicleID = guid.GetGUID(),
                        CustomizeData = customizeData,
                    }
                );
            }
        }
    }

    public void LockVehicle(VehicleAssetReference vehicleAssetReference)
    {
        if (vehicleAssetReference == null) return;

        Guid vehicleid = vehicleAssetReference.vehicleGuid;
        // Removes only the first record with this GUID. UnlockVehicle never adds a duplicate, so
        // there is at most one.
        int index = Vehicles.FindIndex(x => x.VehicleID == vehicleid);
        if (index >= 0)
        {
            Vehicles.RemoveAt(index);
        }
    }

    public void UpdateCustomizeData(PlayerVehicle playerVehicle)
    {
        if (!playerVehicle) return;

        GUIDComponent guid = playerVehicle.GetGUIDComponent();
        if (guid)
        {
            var vehicleCustomize = playerVehicle.GetVehicleCustomize();
            if (vehicleCustomize)
            {
                // Only vehicles that are already unlocked get updated. An unknown GUID is ignored
                // rather than added.
                var vehicleData = Vehicles.Find(x => x.VehicleID == guid.GetGUID());
                if (vehicleData != null)
                {
                    vehicleData.CustomizeData = vehicleCustomize.ExportVehicleCustomizeData();
                }
            }
        }
    }

    public bool IsVehicleUnlocked(Guid guid)
    {
        if (Vehicles.Exists(x => x.VehicleID == guid))
            return true;

        return false;
    }

    public bool IsVehicleUnlocked(PlayerVehicle playerVehicle)
    {
        GUIDComponent guid = playerVehicle.GetGUIDComponent();
        // Returns false for a vehicle that has no GUIDComponent.
        if (guid)
        {
            Guid vehicleid = guid.GetGUID();
            return IsVehicleUnlocked(vehicleid);
        }
        else
        {
            return false;
        }
    }

    public VehicleData GetUnlockedData(PlayerVehicle playerVehicle)
    {
        GUIDComponent guid = playerVehicle.GetGUIDComponent();
        if (guid)
        {
            Guid vehicleid = guid.GetGUID();
            return Vehicles.Find(x => x.VehicleID == vehicleid);
        }

        return null;
    }

    public bool IsValid()
    {
        foreach (var vehicle in Vehicles)
        {
            if (!vehicle.IsValid())
            {
                return false;
            }
        }
        return true;
    }
}
