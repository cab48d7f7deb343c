/*
 * Abstract PlayerVehicle subtype that adds IVehicleLand and declares no members.
 */
using UnityEngine;

public abstract class PlayerVehicleLand : PlayerVehicle, IVehicleLand
{
    
}
