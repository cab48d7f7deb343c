using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

/// <summary>
/// Registry of vehicles: the loaded vehicle references are registered into it and looked up by
/// prefab or guid, and every spawned vehicle assigns itself while it exists, with events for
/// spawns and despawns.
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, false, "", false, true)]
public class VehicleManager : UnitySingleton<VehicleManager>
{
    public Action<PlayerVehicle> onVehicleSpawned;
    public Action<PlayerVehicle> onVehicleDespawned;

    private AllVehiclesAssetReferences allVehicleReferences;
    private readonly List<PlayerVehicle> vehicles = new List<PlayerVehicle>();
    private bool bMakeAllVehiclesNonInteractable;

    public void Register(AllVehiclesAssetReferences allVehicleReferences)
    {
        this.allVehicleReferences = allVehicleReferences;
    }

    public VehicleAssetReference GetVehicleReference(AssetReference vehiclePrefab)
    {
        if (!allVehicleReferences || vehiclePrefab == null)
        {
            return null;
        }
        return allVehicleReferences.GetVehicle(vehiclePrefab);
    }

    public VehicleAssetReference GetVehicleReference(Guid vehicleGuid)
    {
        if (!allVehicleReferences)
        {
            return null;
        }
        return allVehicleReferences.GetVehicle(vehicleGuid);
    }

    public void Assign(PlayerVehicle playerVehicle)
    {
        if (!playerVehicle || vehicles.Contains(playerVehicle))
        {
            return;
        }

        vehicles.Add(playerVehicle);
        if (bMakeAllVehiclesNonInteractable)
        {
            playerVehicle.SetInteractable(false);
        }
        onVehicleSpawned?.Invoke(playerVehicle);
    }

    public void Unassign(PlayerVehicle playerVehicle)
    {
        if (vehicles.Remove(playerVehicle))
        {
            onVehicleDespawned?.Invoke(playerVehicle);
        }
    }

    /// <summary>
    /// Calls action for every vehicle that exists now.
    /// </summary>
    public void IterateVehicles(Action<PlayerVehicle> action)
    {
        for (int i = vehicles.Count - 1; i >= 0; i--)
        {
            if (vehicles[i])
            {
                action(vehicles[i]);
            }
            else
            {
                vehicles.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Makes every vehicle (and those spawned from now on) non-interactable, or interactable again.
    /// </summary>
    public void SetMakeAllVehiclesNonInteractable(bool bNonInteractable)
    {
        bMakeAllVehiclesNonInteractable = bNonInteractable;
        IterateVehicles(vehicle => vehicle.SetInteractable(!bNonInteractable));
    }
}
