/*
 * Drives a boat's rigidbody on the server and mirrors a small state snapshot to clients for
 * visuals and sound. Each fixed step, the server applies the driver's latest input as a velocity
 * change and steering torque while a motor is in water and the hull is upright. At most every 0.1
 * s it then packs speed, steering and water contact into a PlayerBoatUpdate and sends it
 * unreliably to the other peers. Clients only receive that snapshot, so their speed is rebuilt
 * from it, and UpdateVisuals animates motors, propellers and spray from it. Enabling or disabling
 * the vehicle swaps drag, optional extra mass and the secondary water objects.
 */
using UnityEngine;
using HawkNetworking;
using PELLANOR.DWP2.WaterObjects;
using System;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class PlayerBoatMovement : PlayerVehicleSeaMovement
{
	[SerializeField]
	private float acceleration = 12.0f;
	[SerializeField]
	private float steeringSpeed = 15.0f;
	[SerializeField]
	private float maxSteerAngle = 70.0f;
	[SerializeField]
	private PlayerBoatMotor[] motorTransforms;
	[SerializeField]
	private PlayerBoatPropella[] propellas;
	[SerializeField]
	private Transform forcePositionTransform;
	[SerializeField]
	private bool bUseBalancing = false;
	[SerializeField]
	private BaseParticle[] accelerationWaterParticles;
	[SerializeField]
	private WaterObject mainWaterObject;
	[SerializeField]
	private bool bIncreaseMassWhenOn = false;

	private PlayerBoat playerBoat;
	private PlayerBoatInput playerBoatInput;
	private PlayerBoatSound playerBoatSound;

	private float impactTime;
	private const float UpdateVehicleInfoInterval = 0.1f;
	private const float ImpactInterval = 0.1f;
	private const float MinImpactForce = 4.0f;
	/// <summary>
	/// Drag used while nobody drives; NetworkStart applies it at once, and PlayingPushingBoatFix
	/// eases back to it after the vehicle is disabled.
	/// </summary>
	private const float NotOnDrag = 3.0f;
    private byte RPC_CLIENT_BOAT_UPDATE;
	private float timeBoatUpdate;
	/// <summary>
	/// Written by ServerUpdateBoatInfo on the server and by ClientBoatUpdate on clients; read by
	/// UpdateVisuals, GetCurrentSpeed and the stopping coroutine.
	/// </summary>
	private PlayerBoatUpdate boatUpdateInfo;
	private BoatInput previousInput;
	private float currentSteerInput;
	private bool bIsUpRight = false;
	private bool bIsTouchingWater = false;
	private Coroutine stoppingCoroutine;
	private bool bIncreasedMass = false;

	private float currentPropSpeed;

	private float defaultDrag;

	private Coroutine playingPushingBoatFixCoroutine;

	private WaterObject[] waterObjectsCache;

	protected override void Awake()
	{
		base.Awake();
	}

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_BOAT_UPDATE = networkObject.RegisterRPC(ClientBoatUpdate);
	}

	protected override void OnDisable()
	{
		base.OnDisable();

		for (int i = 0; i < accelerationWaterParticles.Length; ++i)
		{
			accelerationWaterParticles[i].Stop();
		}
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		// Read before overwriting, so enabling restores the rigidbody's configured drag rather
		// than NotOnDrag.
		defaultDrag = rigidbody.drag;
		rigidbody.drag = NotOnDrag;

		playerBoat = GetComponent<PlayerBoat>();
		playerBoat.onPlayerDriverChanged += OnPlayerDriverChanged;
		playerBoat.onEngineStateChanged += OnEngineStateChanged;

		if (playerBoat)
		{
			playerBoatInput = playerBoat.GetPlayerBoatInput();
			playerBoatSound = playerBoat.GetPlayerBoatSound();
		}
	}

	protected override void OnVehicleEnabledChanged(bool bVehicleEnabled)
	{
		base.OnVehicleEnabledChanged(bVehicleEnabled);

		currentSteerInput = 0.0f;

		if (!bVehicleEnabled)
		{
			// Coroutines cannot start on an inactive object, so in that case spray is cut at once
			// instead of after the boat slows.
			if (gameObject.activeInHierarchy)
			{
				if (stoppingCoroutine == null)
				{
					stoppingCoroutine = StartCoroutine(UpdateStopping_Enumerator());
				}
			}
			else
			{
				SetAccelerationParticlesOn(false);
			}

			currentPropSpeed = 0.0f;
		}

		
		// Any running drag ramp is cancelled first, so two ramps never write drag at the same
		// time.
		if (playingPushingBoatFixCoroutine != null)
		{
			StopCoroutine(playingPushingBoatFixCoroutine);
			playingPushingBoatFixCoroutine = null;
		}

		if (bVehicleEnabled)
		{
			rigidbody.drag = defaultDrag;
		}
		else if (playingPushingBoatFixCoroutine == null)
		{
			if (gameObject.activeInHierarchy)
			{
				playingPushingBoatFixCoroutine = StartCoroutine(PlayingPushingBoatFix());
			}
		}

		SetIncreasedMass(bVehicleEnabled);

		// Found once and reused; every child water object except mainWaterObject follows the
		// enabled state.
		if (waterObjectsCache == null)
		{
			waterObjectsCache = GetComponentsInChildren<WaterObject>();
		}
		if (waterObjectsCache != null)
		{
			for (int i = 0; i < waterObjectsCache.Length; ++i)
			{
				if (waterObjectsCache[i] != mainWaterObject)
				{
					waterObjectsCache[i].enabled = bVehicleEnabled;
				}
			}
		}
	}

	/// <summary>
	/// Blends drag from its current value to NotOnDrag over 2 seconds: starting at 0.5, after 1 s
	/// it is 0.5 + (3 - 0.5) * 0.5 = 1.75. The final pass may see lerp slightly above 1, which
	/// Mathf.Lerp clamps to 3.
	/// </summary>
	private System.Collections.IEnumerator PlayingPushingBoatFix()
	{
		float time = Time.time;
		float lerp = 0.0f;
		float length = 2.0f;

		float drag = rigidbody.drag;

		while (lerp <= 1.0f)
		{
			yield return null;

			lerp = (Time.time - time) / length;

			if (rigidbody)
			{
				rigidbody.drag = Mathf.Lerp(drag, NotOnDrag, lerp);
			}
		}

		playingPushingBoatFixCoroutine = null;
	}

	/// <summary>
	/// Scales rigidbody mass and every child water object's fluidDensity by 20 together, so
	/// buoyancy keeps pace with weight, and divides them back when turned off; mass 100 becomes
	/// 2000, then 100 again. Repeating the current state is a no-op, so the factor is never applied
	/// twice.
	/// </summary>
	private void SetIncreasedMass(bool bIncreasedMass)
	{
		if ((this.bIncreasedMass == bIncreasedMass) || !bIncreaseMassWhenOn || playerBoat.IsSceneObject())
		{
			return;
		}

		this.bIncreasedMass = bIncreasedMass;

		WaterObject[] waterObjects = GetComponentsInChildren<WaterObject>();

		if (bIncreasedMass)
		{
			if (rigidbody)
			{
				rigidbody.mass *= 20.0f;
			}
			for (int i = 0; i < waterObjects.Length; ++i)
			{
				waterObjects[i].fluidDensity *= 20.0f;
			}
		}
		else
		{
			if (rigidbody)
			{
				rigidbody.mass /= 20.0f;
			}

			for (int i = 0; i < waterObjects.Length; ++i)
			{
				waterObjects[i].fluidDensity /= 20.0f;
			}
		}
	}

	protected override void Update_Special()
	{
		base.Update_Special();

		UpdateVisuals();
	}

	/// <summary>
	/// Keeps spray running while the boat coasts after being disabled. With acceleration 12, the
	/// loop runs while speed is at least 6 mph. The server refreshes the snapshot here; clients
	/// rely on incoming RPCs.
	/// </summary>
	private System.Collections.IEnumerator UpdateStopping_Enumerator()
	{
		while (boatUpdateInfo.currentSpeedInput >= 0.5f)
		{
			yield return null;

			if (networkObject.IsServer())
			{
				ServerUpdateBoatInfo();
			}
		}

		SetAccelerationParticlesOn(false);

		stoppingCoroutine = null;
	}

	private void UpdateVisuals()
	{
		float dt = (Time.deltaTime * 10.0f);
		float speed = GetCurrentSpeed();

		for (int i = 0; i < motorTransforms.Length; ++i)
		{
			PlayerBoatMotor motor = motorTransforms[i];
			// Steer input scales maxSteerAngle: input 0.5 with 70 gives a 35 degree target.
			Quaternion rot = Quaternion.AngleAxis(boatUpdateInfo.steerInput * maxSteerAngle, motor.motorRotationAxis);
			Transform motorTransform = motor.motorTransform;
			motorTransform.localRotation = Quaternion.Lerp(motorTransform.localRotation, rot, dt);
		}

		currentPropSpeed = Mathf.MoveTowards(currentPropSpeed, speed, dt);

		for (int i = 0; i < propellas.Length; ++i)
		{
			PlayerBoatPropella propella = propellas[i];
			// currentPropSpeed is added as degrees per frame, so spin follows speed and reverses
			// when speed is negative.
			propella.propellaTransform.localRotation *= Quaternion.AngleAxis(currentPropSpeed, propella.propRotationAxis);
		}

		bool bEngineRevving = boatUpdateInfo.bOnWater && (boatUpdateInfo.currentSpeedInput >= 0.5f);
		
		SetAccelerationParticlesOn(bEngineRevving);
	}

	private void SetAccelerationParticlesOn(bool bOn)
	{
		if (bOn)
		{
			for (int i = 0; i < accelerationWaterParticles.Length; ++i)
			{
				accelerationWaterParticles[i].Play();
			}
		}
		else
		{
			for (int i = 0; i < accelerationWaterParticles.Length; ++i)
			{
				accelerationWaterParticles[i].Stop();
			}
		}
	}

	protected override void FixedUpdate_Special()
	{
		base.FixedUpdate_Special();

		if (networkObject == null)
		{
			return;
		}

		// Only the server applies input; without a driver it still sends snapshots, so clients
		// keep getting the decaying speed.
		if (networkObject.IsServer())
		{
			if (playerBoat.GetDriverPlayerController())
			{
				SimulateInput(playerBoatInput.GetLatestInput());
			}

			ServerUpdateBoatInfo();
		}
	}

	private void ServerUpdateBoatInfo()
	{
		if ((Time.time - timeBoatUpdate) >= UpdateVehicleInfoInterval)
		{
			timeBoatUpdate = Time.time;

			float speed = GetCurrentSpeed();
			// Normalised so clients can rebuild speed: 9 mph / 12 = 0.75, and a client's
			// GetCurrentSpeed returns 0.75 * 12 = 9.
			float currentSpeedInput = speed / acceleration;
			// Needs throttle of at least 0.1 and an upright hull from the last simulated step.
			bool bAccelerating = (previousInput.acceleration >= 0.1f) && bIsUpRight;

			boatUpdateInfo.currentSpeedInput = currentSpeedInput;
			boatUpdateInfo.bAccelerating = bAccelerating;
			boatUpdateInfo.bOnWater = bIsTouchingWater;
			boatUpdateInfo.steerInput = previousInput.steering;

			if (playerBoatSound != null)
			{
				playerBoatSound.SetCurrentSpeedMPH(speed);
			}

            // Unreliable delivery is used; each snapshot fully replaces the previous one, and the
            // server already holds the values.
            networkObject.SendRPCUnreliable(RPC_CLIENT_BOAT_UPDATE, RPCRecievers.Others, (boatUpdateInfo.SerializeNonAlloc()));
		}
	}

	private void SimulateInput(BoatInput boatInput)
	{
		previousInput = boatInput;

		bIsTouchingWater = IsEngineInWater();

		// Steering eases toward the input only while throttle is applied; with no throttle it
		// drifts back to centre.
		if (Mathf.Abs(boatInput.acceleration) > 0.0f)
		{
			currentSteerInput = Mathf.LerpAngle(currentSteerInput, boatInput.steering, Time.fixedDeltaTime);
		}
		else
		{
			currentSteerInput = Mathf.LerpAngle(currentSteerInput, 0.0f, Time.fixedDeltaTime);
		}

		if (bIsTouchingWater)
		{
			// A dot product of at least 0.5 means a tilt of at most 60 degrees; beyond that no
			// thrust or steering is applied.
			bIsUpRight = Vector3.Dot(Vector3.up, transform.up) >= 0.5f;
			if (bIsUpRight)
			{
				Vector3 fwd = transform.forward;
				// Flattened so thrust stays horizontal; it is not renormalised, so a pitched hull
				// gets proportionally less.
				fwd.y = 0.0f;

				float speed = GetCurrentSpeed();

				Vector3 neededVelocity;
				// From near standstill the target is halved: full throttle with acceleration 12
				// aims for 6 instead of 12.
				if (speed > 0.1f)
				{
					neededVelocity = (boatInput.acceleration * acceleration) * fwd;
				}
				else
				{
					neededVelocity = (boatInput.acceleration * acceleration * 0.5f) * fwd;
				}

				if (forcePositionTransform)
				{
					// A VelocityChange of target minus current velocity sets the velocity to the
					// target in one step, regardless of mass; applying it at
					// forcePositionTransform can also add spin.
					rigidbody.AddForceAtPosition(neededVelocity - rigidbody.velocity, forcePositionTransform.position, ForceMode.VelocityChange);
				}
				else
				{
					rigidbody.AddForce(neededVelocity - rigidbody.velocity, ForceMode.VelocityChange);
				}

				Vector3 angularVelocity = rigidbody.angularVelocity;
				angularVelocity.y = Mathf.Clamp(angularVelocity.y, -steeringSpeed, steeringSpeed);
				rigidbody.angularVelocity = angularVelocity;

				Vector3 torque = (Vector3.up * (-currentSteerInput * rigidbody.mass * steeringSpeed));

				// When going backwards, the torque is flipped so the turn direction matches
				// reversing; the 0.05 dead zone keeps tiny negative readings near rest from
				// flipping it.
				if ((speed < 0.0f))
				{
					if (Mathf.Abs(speed) >= 0.05f)
					{
						torque = -torque;
					}
				}

				rigidbody.AddRelativeTorque(torque);

				if (bUseBalancing)
				{
					Vector3 euler = transform.eulerAngles;
					euler.x = 0.0f; euler.z = 0.0f;

					Vector3 torqueStable = HawkMathUtils.ComputeTorque(rigidbody, Quaternion.Euler(euler), 5.0f, 1.0f);
					rigidbody.AddTorque(torqueStable);
				}
			}
		}
	}

	protected override void OnCollisionEnter(Collision collision)
	{
		base.OnCollisionEnter(collision);

		// Handles at most one collision per 0.1 s; the timer restarts even for hits that then play
		// nothing.
		if ((Time.time - impactTime) >= ImpactInterval)
		{
			impactTime = Time.time;

			HawkNetworkBehaviour networkBehaviour = collision.collider.GetComponentElseParent<HawkNetworkBehaviour>();

			if (networkBehaviour && ((networkBehaviour is PlayerCharacter) || (networkBehaviour is DynamicObject)))
			{
			}
			else
			{
				if (collision.relativeVelocity.magnitude >= MinImpactForce)
				{
					if (WobblySurfaceMaterial.HandleCollisionEvent(collision, out WobblySurface wobblySurface))
					{
						if (playerBoatSound)
						{
							playerBoatSound.PlayImpactOneShot(wobblySurface);
						}
					}
				}
			}
		}
	}

	private void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
	{
	}

	private void OnEngineStateChanged(bool bEngineOn)
	{
	}

	private void ClientBoatUpdate(HawkNetReader reader, HawkRPCInfo info)
	{
		boatUpdateInfo = boatUpdateInfo.Deserialize(reader.ReadBytesAndSize());

		if (playerBoatSound != null)
		{
			playerBoatSound.SetCurrentSpeedMPH(GetCurrentSpeed());
		}
	}

	public override bool OnCheckIsOptimizedUpdated(bool bIsOptimized)
	{
		if (!base.OnCheckIsOptimizedUpdated(bIsOptimized))
		{
			return false;
		}
		return true;
	}

	public override void OnIsOptimizedUpdated(bool bIsOptimized)
	{
		base.OnIsOptimizedUpdated(bIsOptimized);

		if (mainWaterObject)
		{
			mainWaterObject.enabled = !bIsOptimized;
		}
	}

	public float GetCurrentSpeed()
	{
		if (networkObject == null)
		{
			return 0.0f;
		}

		if (networkObject.IsServer())
		{
			// Forward component of velocity in local space, converted to mph; it is negative when
			// moving backwards.
			return transform.InverseTransformDirection(rigidbody.velocity).z * UnitUtils.MSTOMPH;
		}

		return boatUpdateInfo.currentSpeedInput * acceleration;
	}

	/// <summary>
	/// Returns true as soon as any motor point lies below the water surface there; returns false
	/// without a main water object or motors.
	/// </summary>
	public bool IsEngineInWater()
	{
		if (mainWaterObject)
		{
			for (int i = 0; i < motorTransforms.Length; ++i)
			{
				Vector3 position = transform.TransformPoint(motorTransforms[i].motorTransform.localPosition);

				if (mainWaterObject.GetWaterHeightSingle(position) > position.y)
				{
					return true;
				}
			}
		}
		return false;
	}

	public override bool ShouldDestroyWhenUnderWaterTooLong()
	{
		return false;
	}
}

[Serializable]
public class PlayerBoatMotor
{
	[Tooltip("This one will be rotated")]
	public Transform motorTransform;
	public Vector3 motorRotationAxis = Vector3.up;
}

[Serializable]
public class PlayerBoatPropella
{
	[Tooltip("This one will be rotated")]
	public Transform propellaTransform;
	public Vector3 propRotationAxis = Vector3.forward;
}

/// <summary>
/// Serialize and Deserialize must keep the same field order, because the reader takes values in
/// sequence.
/// </summary>
public struct PlayerBoatUpdate : IHawkMessage
{
	public float currentSpeedInput;
	public float steerInput;
	public bool bAccelerating;
	public bool bOnWater;

	public void Deserialize(HawkNetReader reader)
	{
		currentSpeedInput = reader.ReadCompressedSingleInput();
		steerInput = reader.ReadCompressedSingleInput();
		bAccelerating = reader.ReadBoolean();
		bOnWater = reader.ReadBoolean();
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.WriteCompressedInput(currentSpeedInput);
		writer.WriteCompressedInput(steerInput);
		writer.Write(bAccelerating);
		writer.Write(bOnWater);
	}
}
