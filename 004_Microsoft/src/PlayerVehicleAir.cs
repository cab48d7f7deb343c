/*
 * Marks a player vehicle as an air vehicle through IVehicleAir, adding nothing.
 */
using HawkNetworking;
using UnityEngine;

public class PlayerVehicleAir : PlayerVehicle, IVehicleAir
{
}
