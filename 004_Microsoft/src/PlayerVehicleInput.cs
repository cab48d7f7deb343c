/*
 * Base class for the vehicle input components. On Start it finds the PlayerVehicle, subscribes to
 * its enable changes and copies that state onto this component's enabled flag. It also applies the
 * current state immediately.
 */
using HawkNetworking;
using UnityEngine;

public abstract class PlayerVehicleInput<T> : ActionInteractInputMonoBehaviour<T> where T : struct, IInput
{
	// The vehicle component
	protected PlayerVehicle playerVehicle;

	protected override void Start()
	{
		base.Start();
		playerVehicle = this.GetComponent<PlayerVehicle>();
		if(playerVehicle)
		{
			playerVehicle.onVehicleEnabledChanged += OnVehicleEnabledChanged;
			OnVehicleEnabledChanged(playerVehicle.IsVehicleEnabled());
		}
	}

	private void OnVehicleEnabledChanged(bool bVehicleEnabled)
	{
		this.enabled = bVehicleEnabled;
	}
}
