/*
 * Tints the car's particle systems with its primary colour. On network start it subscribes to
 * colour changes and applies the current colour at once, setting each system's start colour.
 */
using HawkNetworking;
using UnityEngine;

public class JellyCarFX : HawkNetworkSubBehaviour
{
	[SerializeField]
	private ParticleSystem[] particleSystems;

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		// This is done here because playervehicle gets instantiated on client before customize data gets set
		PlayerVehicleCustomizeColour colour = GetComponent<PlayerVehicleCustomizeColour>();
		colour.onColorChangedCallback += OnColorChangedCallback;
		OnColorChangedCallback(colour, colour.GetPrimaryColour());
	}

	private void OnColorChangedCallback(PlayerVehicleCustomizeColour customize, Color color)
	{
		if (particleSystems != null)
		{
			foreach (ParticleSystem system in particleSystems)
			{
				// MainModule is a struct view, and assigning through it updates the particle
				// system itself.
				ParticleSystem.MainModule mainModule = system.main;
				mainModule.startColor = color;
			}
		}
	}
}
