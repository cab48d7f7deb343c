/*
 * Engine start with an optional ignition bypass, plus pivot transform and horn state queries.
 */
using UnityEngine;

public interface IPlayerVehicleRoadAI
{
	void TurnOnEngine(bool bBypassEngineIgnition = false);

	Transform GetPivotTransform();

	bool IsHornToggle();

	bool IsHornOn();
}
