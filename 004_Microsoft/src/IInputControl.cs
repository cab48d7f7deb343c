/*
 * Per-player enable, disable and reset of controls, plus a query on whether controls are enabled.
 */
using UnityEngine;

public interface IInputControl
{
	void EnableControls(PlayerController playerController);

	void DisableControls(PlayerController playerController);

	void ResetControls(PlayerController playerController);

	bool IsControlsEnabled();
}
