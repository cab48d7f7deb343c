/*
 * Brake light levels Off, Dim and Full, valued 0 to 2.
 */
using UnityEngine;

public enum RoadVehicleBrakeLight
{
	Off,
	Dim,
	Full
}
