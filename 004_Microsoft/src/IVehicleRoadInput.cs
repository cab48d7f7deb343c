/*
 * Source of road vehicle input: an enabled flag and the latest VehicleRoadInput sample.
 */
using UnityEngine;

public interface IVehicleRoadInput
{
	bool IsControlsEnabled();

	VehicleRoadInput GetLatestInput();
}
