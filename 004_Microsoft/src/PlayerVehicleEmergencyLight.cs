/*
 * Alternates a vehicle's red and blue light renderers while the horn is held. OnHornChanged,
 * subscribed in NetworkStart, starts or stops the LightUpdate coroutine, which swaps the shared
 * materials of the two groups every half second. The base class's light enable and disable hooks
 * are extended to show or hide both groups as a whole, separately from the flashing.
 */
using UnityEngine;
using System.Collections;
using HawkNetworking;

public class PlayerVehicleEmergencyLight : PlayerVehicleRoadLight
{
	/// <summary>
	/// Seconds between swaps: each colour shows for about half a second, so a full red and blue
	/// cycle takes one second.
	/// </summary>
	private const float EmergencyLightInterval = 0.5f;

	[SerializeField] private MeshRenderer[] redLightRenderers = null;
	[SerializeField] private MeshRenderer[] blueLightRenderers = null;
	[SerializeField] private Material redLightMaterial = null;
	[SerializeField] private Material blueLightMaterial = null;

	protected PlayerVehicleRoadSound vehicleSound = null;
	bool bEmergencyLights = false;
	float emergencyLightTime = 0;
	/// <summary>
	/// Which colour is lit. It is kept across horn presses, so the first colour after a new press
	/// is the opposite of the last one shown.
	/// </summary>
	bool bLightSwitch = false;
	Coroutine lightUpdateCoroutine = null;

	public override void NetworkStart( HawkNetworkObject networkObject )
	{
		base.NetworkStart( networkObject );

		vehicleSound = GetComponent<PlayerVehicleRoadSound>();
		if(vehicleSound)
		{
			vehicleSound.onHornChanged += OnHornChanged;
		}
	}

	private void OnDisable()
	{
		// OnHornChanged starts a coroutine only while this handle is null, so clearing it here
		// lets the next horn press start one again.
		lightUpdateCoroutine = null;
	}

	IEnumerator LightUpdate()
	{
		while(true)
		{
			yield return null;
			// This is polled every frame, so a swap lands on the first frame at or past 0.5 s.
			// emergencyLightTime is not reset when flashing starts, so if the last swap was over
			// 0.5 s ago, the first swap happens on the first frame.
			if(Time.time - emergencyLightTime >= EmergencyLightInterval)
			{
				emergencyLightTime = Time.time;
				bLightSwitch = !bLightSwitch;
				if(bLightSwitch)
				{
					SetRedLights(true);
					SetBlueLights(false);
				}
				else
				{
					SetRedLights(false);
					SetBlueLights(true);
				}
			}
		}
	}

	protected override void OnDisableLights()
	{
		base.OnDisableLights();

		if(redLightRenderers != null)
		{
			for(int i = 0; i < redLightRenderers.Length; ++i)
			{
				if(redLightRenderers[i])
				{
					redLightRenderers[i].enabled = false;
				}
			}
		}

		if(blueLightRenderers != null)
		{
			for(int i = 0; i < blueLightRenderers.Length; ++i)
			{
				if(blueLightRenderers[i])
				{
					blueLightRenderers[i].enabled = false;
				}
			}
		}
	}

	protected override void OnEnableLights()
	{
		base.OnEnableLights();

		if(redLightRenderers != null)
		{
			for(int i = 0; i < redLightRenderers.Length; ++i)
			{
				if(redLightRenderers[i])
				{
					redLightRenderers[i].enabled = true;
				}
			}
		}

		if(blueLightRenderers != null)
		{
			for(int i = 0; i < blueLightRenderers.Length; ++i)
			{
				if(blueLightRenderers[i])
				{
					blueLightRenderers[i].enabled = true;
				}
			}
		}
	}

	private void OnHornChanged(bool bHornOn)
	{
		bEmergencyLights = bHornOn;

		// Both groups are reset to the default material first, so releasing the horn leaves
		// neither colour lit.
		SetRedLights(false);
		SetBlueLights(false);

		if(bEmergencyLights)
		{
			if(lightUpdateCoroutine == null)
			{
				lightUpdateCoroutine = StartCoroutine(LightUpdate());
			}
		}
		else
		{
			// Disable lights
			if(lightUpdateCoroutine != null)
			{
				StopCoroutine(lightUpdateCoroutine);
				lightUpdateCoroutine = null;
			}
		}
	}

	void SetRedLights(bool bOn)
	{
		// Off means the base class's default material. If the chosen material is unassigned, the
		// renderers keep whatever they had.
		var lightMaterial = bOn ? redLightMaterial : defaultMaterial;
		if(lightMaterial)
		{
			for(int i = 0; i < redLightRenderers.Length; ++i)
			{
				var light = redLightRenderers[i];
				if(light)
				{
					light.sharedMaterial = lightMaterial;
				}
			}
		}
	}

	void SetBlueLights(bool bOn)
	{
		var lightMaterial = bOn ? blueLightMaterial : defaultMaterial;
		if(lightMaterial)
		{
			for(int i = 0; i < blueLightRenderers.Length; ++i)
			{
				var light = blueLightRenderers[i];
				if(light)
				{
					light.sharedMaterial = lightMaterial;
				}
			}
		}
	}
}
