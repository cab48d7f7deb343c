/*
 * Empty abstract base for air vehicle movement components, such as plane movement.
 */
using UnityEngine;

public abstract class PlayerVehicleAirMovement : PlayerVehicleMovement
{

}
