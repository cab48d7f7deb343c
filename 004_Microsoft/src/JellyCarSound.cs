/*
 * Adds a wobble cue to the jelly car engine sound. While the engine is on, a coroutine compares
 * the wobble transform's rotation with a reference about once a second and, on a large change,
 * pulses the engine event's Wobble parameter.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using UnityEngine;

public class JellyCarSound : PlayerVehicleRoadSound
{
	[SerializeField]
	private Transform wobbleTransform;

	private Coroutine wobbleCoroutine;

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
	}

	private IEnumerator UpdateWobblySound(FMOD.Studio.EventInstance engineInstance)
	{
		Quaternion rotation = wobbleTransform.localRotation;

		float time = Time.time;
		while (true)
		{
			yield return null;
			// Only check the angle every second.
			if ((Time.time - time) >= 1.0f)
			{
				time = Time.time;
				// If the angle is really big than we need to fire a sound event.
				if (Quaternion.Angle(rotation, wobbleTransform.localRotation) >= 20)
				{
					rotation = wobbleTransform.localRotation;

					if (engineInstance.isValid())
					{
						// Wobble
						engineInstance.setParameterByName("Wobble", 1);
						// Wobble stays at 1 for one frame before it is reset to 0.
						yield return null;
						engineInstance.setParameterByName("Wobble", 0);
					}
				}
			}
		}
	}

	protected override void OnEngineTurnedOn(FMOD.Studio.EventInstance engineInstance)
	{
		base.OnEngineTurnedOn(engineInstance);

		// This guard keeps a single watcher. OnEngineTurnedOff clears the handle, so the next
		// start creates a new one.
		if (wobbleCoroutine == null)
		{
			wobbleCoroutine = StartCoroutine(UpdateWobblySound(engineInstance));
		}
	}

	protected override void OnEngineTurnedOff(FMOD.Studio.EventInstance engineInstance)
	{
		base.OnEngineTurnedOff(engineInstance);

		if (wobbleCoroutine != null)
		{
			StopCoroutine(wobbleCoroutine);
			wobbleCoroutine = null;
		}
	}
}
