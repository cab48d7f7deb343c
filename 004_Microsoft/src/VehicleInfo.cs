/*
 * Network-serializable record of who is in a vehicle: an optional driver and a list of occupants.
 * Add ignores duplicates and makes the first player added the driver when there is none. Remove
 * clears the driver if it matches, prunes null entries, then removes the player. Serialize writes
 * a driver flag, the driver's network ID if present, then the list. Deserialize reads the same
 * order and resolves the ID through HawkNetworkManager.
 */
using HawkNetworking;

using System;
using System.Collections.Generic;

using UnityEngine;

[Serializable]
public class VehicleInfo : IHawkMessage
{
    private PlayerController driverController;

    private HawkMessageList<PlayerControllerMessage> controllersInVehicle = new HawkMessageList<PlayerControllerMessage>();

    public bool Add(PlayerController playerController)
    {
        if (controllersInVehicle.Find((PlayerControllerMessage x) => x.controller == playerController) == null)
        {
            // The driver is filled only when empty. After the driver leaves, existing passengers
            // are not promoted; the next player added becomes the driver.
            if (!driverController)
            {
                driverController = playerController;
            }

            controllersInVehicle.Add(new PlayerControllerMessage(playerController));
            return true;
        }
        return false;
    }

    public bool Remove(PlayerController playerController)
    {
        if (driverController == playerController)
        {
            driverController = null;
        }
        // Purges entries whose controller is now null before searching, so destroyed players do
        // not linger in the list.
        controllersInVehicle.RemoveAll((PlayerControllerMessage x) => x.controller == null);
        int controllerIndex = controllersInVehicle.FindIndex((PlayerControllerMessage x) => x.controller == playerController);
        if (controllerIndex >= 0)
        {
            controllersInVehicle.RemoveAt(controllerIndex);
            return true;
        }
        return false;
    }

    public void Clear()
    {
        controllersInVehicle.Clear();
        driverController = null;
    }

    public void Deserialize(HawkNetReader reader)
    {
        // Must read fields in the exact order Serialize writes them: flag, optional ID, then list.
        if (reader.ReadBoolean())
        {
            driverController = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<PlayerController>(reader.ReadUInt32());
        }
        else
        {
            driverController = null;
        }

        controllersInVehicle.Deserialize(reader);
    }

    public void Serialize(HawkNetWriter writer)
    {
        // The flag tells Deserialize whether a driver ID follows.
        writer.Write(driverController != null);

        if (driverController)
        {
            writer.Write(driverController.networkObject.GetNetworkID());
        }

        controllersInVehicle.Serialize(writer);
    }

    public bool IsPlayerInVehicle(PlayerController playerController)
    {
        return controllersInVehicle.Find((PlayerControllerMessage x) => x.controller == playerController) != null;
    }

    public int GetControllersInVehicleCount()
    {
        return controllersInVehicle.Count;
    }

    public PlayerController GetDriverController()
    {
        return driverController;
    }

    public List<PlayerControllerMessage> GetControllersInVehicle()
    {
        // Returns the live list rather than a copy, so changes by callers alter this record.
        return controllersInVehicle;
    }
}
