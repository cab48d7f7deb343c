/*
 * Abstract PlayerVehicleMovement subtype with no members, used as the base for hoverboard and
 * space hopper movement.
 */
using UnityEngine;

public abstract class PlayerVehicleLandMovement : PlayerVehicleMovement
{
    
}
