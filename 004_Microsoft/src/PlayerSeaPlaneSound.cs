/*
 * Adds an "OnWater" parameter to the plane engine sound, set to 1 or 0 whenever the sea plane
 * movement reports a water change and again on each engine start.
 */
using System;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class PlayerSeaPlaneSound : PlayerPlaneSound
{
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Cache
        PlayerSeaPlaneMovement seaPlaneMovement = playerVehicleMovement as PlayerSeaPlaneMovement;

        if (seaPlaneMovement)
        {
            // With other movement types the parameter is never set.
            seaPlaneMovement.onIsOnWaterChanged += UpdateWaterParameter;
        }
    }

    private void UpdateWaterParameter(bool bOnWater)
    {
        if (e_VehicleEngine.isValid())
        {
            e_VehicleEngine.setParameterByName("OnWater", Convert.ToInt32(bOnWater));
        }
    }

    public override void TurnEngineOn()
    {
        base.TurnEngineOn();

        // Cache
        PlayerSeaPlaneMovement seaPlaneMovement = playerVehicleMovement as PlayerSeaPlaneMovement;

        if (seaPlaneMovement)
        {
            // A new instance starts at the event's default, so the current water state is applied
            // right after creation.
            UpdateWaterParameter(seaPlaneMovement.IsOnWater());
        }
    }
}
