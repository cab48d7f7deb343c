/*
 * Animates a vehicle's visual wheel and steering transforms from its movement while the engine
 * runs, and plays horn particles in step with the horn state. When a rocket transform is set, it
 * also adds extra acceleration along that transform. NetworkStart wires up the engine, horn and
 * acceleration callbacks. Engine-on starts a single coroutine, which ends once IsEngineOn turns
 * false and clears its handle so the next engine-on can restart it.
 */
using System;
using System.Collections;
using HawkNetworking;
using UnityEngine;

public class PlayerVehicleRoadToxicWaste : HawkNetworkSubBehaviour
{
	[SerializeField]
	private Transform[] wheelTransforms;

	[SerializeField]
	private Transform[] steerTransforms;

	[SerializeField]
	private Transform realWheelTransform;

	[SerializeField]
	private Transform realSteerTransform;

	[SerializeField]
	private BaseParticle[] hornParticles;

	[SerializeField]
	private Transform rocketTransform;

	[SerializeField]
	private float force = 10f;

	private PlayerVehicleRoad playerVehicleRoad;

	private PlayerVehicleRoadMovement roadMovement;

	private Coroutine updateCoroutine;

	private float localXRotation;

	private float localYRotation;

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		this.playerVehicleRoad = GetComponent<PlayerVehicleRoad>();
		this.playerVehicleRoad.onEngineOn.AddCallback(this.OnEngineOn);
		this.playerVehicleRoad.onEngineOff.AddCallback(this.OnEngineOff);
		this.playerVehicleRoad.onHornStateChanged.AddCallback(this.OnHornChanged);
		this.roadMovement = GetComponent<PlayerVehicleRoadMovement>();
		// Covers the case where the engine was already running before this component subscribed.
		if (this.playerVehicleRoad.IsEngineOn())
		{
			this.OnEngineOn();
		}
		if (this.rocketTransform)
		{
			GetComponent<PlayerVehicleRoadMovement>().onAccelerate += this.OnAccelerate;
		}
	}

	private void OnAccelerate(Rigidbody rigidbody, float accelerate)
	{
		if (this.rocketTransform && accelerate > 0f)
		{
			// Forward thrust plus a tenth of it straight up, both scaled by accelerate; with force
			// 10 and accelerate 0.5 that is 5 forward and 0.5 up. ForceMode.Acceleration ignores
			// mass.
			rigidbody.AddForce(this.rocketTransform.forward * this.force * accelerate, ForceMode.Acceleration);
			rigidbody.AddForce(Vector3.up * this.force * 0.1f * accelerate, ForceMode.Acceleration);
		}
	}

	private void OnHornChanged(bool bHorn)
	{
		for (int i = 0; i < this.hornParticles.Length; i++)
		{
			if (bHorn)
			{
				this.hornParticles[i].Play();
			}
			else
			{
				this.hornParticles[i].Stop();
			}
		}
	}

	private void OnEngineOn()
	{
		// The guard keeps repeated engine-on events from running more than one loop.
		if (this.updateCoroutine == null)
		{
			this.updateCoroutine = this.StartCoroutine(this.UpdateEnumerator());
		}
	}

	private void OnEngineOff()
	{
	}

	private IEnumerator UpdateEnumerator()
	{
		while (this.playerVehicleRoad.IsEngineOn())
		{
			yield return null;
			float currentSpeed = this.roadMovement.GetCurrentSpeed();
			// Wheel spin builds up by speed × deltaTime × 50 degrees; at speed 2 and 0.02 s per
			// frame that is 2 degrees per frame.
			this.localXRotation += currentSpeed * Time.deltaTime * 50f;
			float currentSteerAngle = this.roadMovement.GetCurrentSteerAngle();
			// Steering eases toward the target angle with a factor of deltaTime × 10 (0.2 at 50
			// fps). LerpAngle takes the shorter way around the 360 wrap.
			this.localYRotation = Mathf.LerpAngle(this.localYRotation, currentSteerAngle, Time.deltaTime * 10f);
			Quaternion localRotation = Quaternion.AngleAxis(this.localXRotation, Vector3.right);
			Quaternion localRotation2 = Quaternion.AngleAxis(this.localYRotation, Vector3.up);
			for (int i = 0; i < this.steerTransforms.Length; i++)
			{
				// Every steer transform gets the same rotation, which replaces its whole local
				// rotation; the wheel loop below does the same for the wheels.
				this.steerTransforms[i].localRotation = localRotation2;
			}
			for (int j = 0; j < this.wheelTransforms.Length; j++)
			{
				this.wheelTransforms[j].localRotation = localRotation;
			}
		}
		// Cleared so that OnEngineOn can start a new loop after the engine stops.
		this.updateCoroutine = null;
	}
}
