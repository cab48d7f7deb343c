/*
 * Adds wings-out flight and boat handling to a road vehicle. The local driver's toggle button
 * sends a request RPC. Once ServerSetFlyingValidate confirms that the sender owns the driver,
 * ServerSetFlying rebroadcasts the new state, and ClientSetFlying on each receiver updates
 * bIsWingsOut, the animator, the engine sound parameters and the input hint. Water entry and exit
 * are likewise broadcast after a short delay and kept in bInWaterClient. Each physics step,
 * OnSimulateVehicleInput either flies the car by forcing its velocity and torque, or falls back to
 * water steering or ground downforce, while tracking currentSpeed for the next takeoff check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;
using Rewired;
using PELLANOR.DWP2.WaterObjects;
using UnityEngine.Localization;

// Server controls everything
public class PlayerVehicleFlyingCarMovement : PlayerVehicleRoadMovement
{
	[SerializeField] private float wingOutTopSpeed = 100.0f;
	[SerializeField] private float wingOutAccelerationSpeed = 10.0f;
	[SerializeField] private float minSpeedForTakeOff = 10.0f;
	[SerializeField] private float boatSteeringSpeed = 15.0f;
	[SerializeField] private float boatAcceleration = 12.0f;
	[SerializeField] private float boatTopSpeed = 50.0f;

	[SerializeField] private Animator animator = null;
	[SerializeField] private LocalizedString turnFlyingOn_InputHint = null;
	[SerializeField] private LocalizedString turnFlyingOff_InputHint = null;
	[SerializeField] private ColliderTriggerEvent[] wingTriggers = null;

	[SerializeField] private BaseParticle[] drivingFXs = null;
	[SerializeField] private BaseParticle[] flyingFXs = null;
	[SerializeField] private WaterObject waterObject = null;
	[SerializeField] private BaseParticle[] acceleratingInWaterFXs = null;

	[SerializeField] private CameraFocusVehicle cameraFocus = null;

	/// <summary>
	/// Seconds of nose-up assist after leaving the ground or water. It is refilled on every step
	/// while grounded or in water.
	/// </summary>
	private const float AssistedTakeOffSeconds = 0.8f;
	private const string ToggleFlying = "Vehicle_Special_1";

	private bool bIsWingsOut = false;
	private bool bWingsOpening = false;
	private float currentSpeed = 0;
	private float timeLeftAssistedTakeOff = 0;
	/// <summary>
	/// Ramps from 0 to 1 while the wings are out, blending rotation and velocity from their physics
	/// values toward the forced flight values.
	/// </summary>
	private float flyingActivatedBlend = 0;
	private bool bInWaterClient = false;
	private bool bAlreadyInTheAir = false;
	/// <summary>
	/// Captured at start and restored every step before any water drag is applied.
	/// </summary>
	private float defaultDrag = 0.0f;

	private byte RPC_SERVER_SET_FLYING = 0;
	private byte RPC_CLIENT_SET_FLYING = 0;
	private byte RPC_CLIENT_SET_IN_WATER = 0;

	public override void RegisterRPCs( HawkNetworkObject networkObject )
	{
		base.RegisterRPCs( networkObject );
		RPC_SERVER_SET_FLYING = networkObject.RegisterRPC( ServerSetFlying, ServerSetFlyingValidate );
		RPC_CLIENT_SET_FLYING = networkObject.RegisterRPC( ClientSetFlying );
		RPC_CLIENT_SET_IN_WATER = networkObject.RegisterRPC( ClientSetInWater );
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		// Removes the toggle hint if the car is destroyed while a local player is driving it.
		if(playerVehicle && playerVehicle.GetDriverPlayerController() && playerVehicle.GetDriverPlayerController().IsLocal())
		{
			OnFinishedControlling(playerVehicle.GetDriverPlayerController());
		}
	}

	public override void NetworkStart( HawkNetworkObject networkObject )
	{
		base.NetworkStart( networkObject );

		defaultDrag = rigidbody.drag;

		foreach( ColliderTriggerEvent ct in wingTriggers )
		{
			ct.onTriggerEnter.AddListener( this.OnWingTriggerEnter );
		}
		playerVehicleSound.onEngineOn += OnEngineOn;
	}

	protected override void UpdateVisuals()
	{
		base.UpdateVisuals();

		bool bIsAccelerating = currentVehicleUpdate.bAccelerate;
		for(int i = 0; i < drivingFXs.Length; ++i )
		{
			drivingFXs[i].SetPlaying( bIsAccelerating && !bIsWingsOut );
		}

		for( int i = 0; i < flyingFXs.Length; ++i )
		{
			flyingFXs[i].SetPlaying( bIsAccelerating && bIsWingsOut );
		}

		for( int i = 0; i < acceleratingInWaterFXs.Length; ++i )
		{
			acceleratingInWaterFXs[i].SetPlaying( bInWaterClient && currentVehicleUpdate.bAccelerate );
		}

		// The camera lock system is turned off while the wings are out.
		cameraFocus.SetUseLockSystem( !bIsWingsOut );
	}

	void OnEngineOn(PlayerVehicleRoadSound roadSound)
	{
		UpdateEngineParameters(roadSound);
	}

	protected override void OnVehicleEnabledChanged( bool bVehicleEnabled )
	{
		base.OnVehicleEnabledChanged( bVehicleEnabled );

		if(!bVehicleEnabled)
		{
			for(int i = 0; i < drivingFXs.Length; ++i )
			{
				drivingFXs[i].SetPlaying( false );
			}

			for( int i = 0; i < flyingFXs.Length; ++i )
			{
				flyingFXs[i].SetPlaying( false );
			}

			for( int i = 0; i < acceleratingInWaterFXs.Length; ++i )
			{
				acceleratingInWaterFXs[i].SetPlaying( false );
			}
		}
	}

	void UpdateEngineParameters(PlayerVehicleRoadSound roadSound)
	{
		FMOD.Studio.EventInstance engineInstance = roadSound.GetEngineInstance();
		if(engineInstance.isValid())
		{
			// FMOD parameters take floats, so each flag is sent as 0 or 1.
			engineInstance.setParameterByName( "IsOnWater", Convert.ToSingle( bInWaterClient ) );
			engineInstance.setParameterByName( "IsWingsOut", Convert.ToSingle( bIsWingsOut ) );
		}
	}

	Coroutine serverUpdateWaterCoroutine = null;
	protected override void OnEnteredWater( Water water )
	{
		base.OnEnteredWater( water );
		// Stopping the pending coroutine means only the last of several rapid enter and exit
		// events is sent. Entering at 5.00 s and leaving at 5.05 s sends only false, about 0.1 s
		// after leaving.
		if(serverUpdateWaterCoroutine != null)
		{
			StopCoroutine( serverUpdateWaterCoroutine );
		}
		// Coroutines cannot start on an inactive GameObject, so no change is sent in that case.
		if(gameObject.activeInHierarchy)
		{
			serverUpdateWaterCoroutine = StartCoroutine( ServerUpdateInWaterCoroutine( true ) );
		}
	}

	protected override void OnExitedWater( Water water )
	{
		base.OnExitedWater( water );
		if(serverUpdateWaterCoroutine != null)
		{
			StopCoroutine( serverUpdateWaterCoroutine );
		}
		if(gameObject.activeInHierarchy)
		{
			serverUpdateWaterCoroutine = StartCoroutine( ServerUpdateInWaterCoroutine( false ) );
		}
	}

	IEnumerator ServerUpdateInWaterCoroutine( bool bInWater )
	{
		float time = Time.time;
		// Waits frame by frame until more than 0.1 s has passed before broadcasting.
		while(Time.time - time <= 0.1f)
		{
			yield return null;
		}

		if(networkObject != null)
		{
			networkObject.SendRPC( RPC_CLIENT_SET_IN_WATER, true, RPCRecievers.All, bInWater );
		}
	}

	private void AnimationEvent_WingsOpening_Started()
	{
		bWingsOpening = true;
	}

	private void AnimationEvent_WingsOpening_Finished()
	{
		bWingsOpening = false;
	}

	private void OnWingTriggerEnter( ColliderTriggerEvent arg0, Collider collider )
	{
		// Wings fold on all clients only when a wing touches solid geometry while the opening
		// animation plays (flagged by animation events) and the wings are out.
		if( bWingsOpening && bIsWingsOut )
		{
			// Collided with a (physical) wing
			if( collider.isTrigger )
			{
				// Not a physical world object, ignore
				return;
			}

			networkObject.SendRPC( RPC_CLIENT_SET_FLYING, true, RPCRecievers.All, false );
		}
	}

	protected override void OnPlayerDriverChanged( ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver )
	{
		base.OnPlayerDriverChanged( actionInteract, previousDriver, currentDriver );

		if(previousDriver)
		{
			OnFinishedControlling( previousDriver );
		}

		if(currentDriver)
		{
			OnStartedControling( currentDriver );
		}

		// On the server, any driver change while the wings are out sends a request to fold them.
		if(networkObject != null && networkObject.IsServer() && bIsWingsOut)
		{
			networkObject.SendRPC( RPC_SERVER_SET_FLYING, RPCRecievers.All, false );
		}

		for( int i = 0; i < drivingFXs.Length; ++i )
		{
			drivingFXs[i].SetPlaying( false );
		}

		for( int i = 0; i < flyingFXs.Length; ++i )
		{
			flyingFXs[i].SetPlaying( false );
		}
	}

	private void OnStartedControling( PlayerController driverController )
	{
		// Add input hints for local player
		if(driverController.IsLocal())
		{
			PlayerControllerInputHint inputHint = driverController.GetPlayerControllerInputHint();
			if(inputHint)
			{
				if(bIsWingsOut)
				{
					// The hint text follows the current state: with the wings out, the button
					// offers to turn flying off.
					inputHint.AddHint( this, ToggleFlying, turnFlyingOff_InputHint.GetLocalizedString(), OnToggleFlying_ButtonUpdate );
				}
				else
				{
					inputHint.AddHint( this, ToggleFlying, turnFlyingOn_InputHint.GetLocalizedString(), OnToggleFlying_ButtonUpdate );
				}
			}
		}
	}

	void OnToggleFlying_ButtonUpdate( InputHintData hintData, Rewired.Player player )
	{
		if(player.GetButtonDown( ToggleFlying ))
		{
			// Remove old input hint before toggling
			if(playerVehicle)
			{
				// The hint is removed before the request. ClientSetFlying re-adds it with the
				// opposite text once the new state arrives.
				OnFinishedControlling( playerVehicle.GetDriverPlayerController() );
			}
			// Requests the opposite of the locally known state, which the server then echoes to
			// all clients.
			networkObject.SendRPC( RPC_SERVER_SET_FLYING, RPCRecievers.All, !bIsWingsOut );
		}
	}

	private void OnFinishedControlling( PlayerController driverController )
	{
		PlayerControllerInputHint inputHint = driverController.GetPlayerControllerInputHint();
		if(inputHint)
		{
			inputHint.RemoveHint( this, ToggleFlying );
		}
	}

	protected override void OnSimulateVehicleInput( VehicleRoadInput input )
	{
		base.OnSimulateVehicleInput( input );

		bool bSimulated = false;
		bool bIsInWater = IsInWater();
		// The buoyancy object runs only while the car is in water.
		waterObject.enabled = bIsInWater;
		rigidbody.drag = defaultDrag;

		Vector3 localVelocity = transform.InverseTransformVector( rigidbody.velocity );
		
		if(bIsWingsOut)
		{			
			VehicleFlyingCarInput flyingCarInput = ((PlayerVehicleFlyingCarInput)playerInput).GetLatestInput();

			// Takeoff from water is allowed only when GetDeepInWater is below 1.5.
			bool bCanTakeOff = !bIsInWater || (bIsInWater && GetDeepInWater() < 1.5f);
			// Once airborne, the car stays up without throttle. Lifting off from the ground or
			// water needs forward acceleration.
			bool canBeInTheAir = bAlreadyInTheAir || input.acceleration > 0.0f;

			// currentSpeed holds the previous step's value: horizontal speed when not flying, the
			// forced speed when flying. With minSpeedForTakeOff at 10, a car rolling at 12 with
			// throttle on takes off.
			if(currentSpeed > minSpeedForTakeOff && bCanTakeOff && canBeInTheAir)
			{
				bAlreadyInTheAir = true;
				// Flying
				Vector3 flyingRotation = rigidbody.rotation.eulerAngles;

				Vector3 desiredRotation = flyingRotation;
				desiredRotation.x = flyingCarInput.xRotationAngle;
				desiredRotation.y = flyingCarInput.yRotationAngle;
				desiredRotation.z = 0.0f;

				// Handling the initial transition blend when the vehicle just left the ground
				if ( flyingActivatedBlend < 1.0f )
				{
					// Blends from the current rotation toward the input angles. At a blend of
					// 0.25, the target is a quarter of the way there.
					desiredRotation.x = Mathf.LerpAngle( flyingRotation.x, desiredRotation.x, flyingActivatedBlend );
					desiredRotation.y = Mathf.LerpAngle( flyingRotation.y, desiredRotation.y, flyingActivatedBlend );
					desiredRotation.z = Mathf.LerpAngle( flyingRotation.z, desiredRotation.z, flyingActivatedBlend );
				}

				// While assist time remains, the pitch target is moved 30 degrees further toward
				// negative x.
				if(timeLeftAssistedTakeOff > 0.0f)
				{
					// Assist player taking off by pitching the airplane upwards until it is airborne
					desiredRotation.x -= 30.0f;
				}
				// Counts down only while flying, so the assist ends 0.8 s after the last grounded
				// or in-water step.
				timeLeftAssistedTakeOff -= Time.fixedDeltaTime;

				// Full steering input turns the yaw target by 45 degrees either way.
				desiredRotation.y += input.steering * 45.0f;

				// Set desired rotation
				Quaternion desiredQuat = Quaternion.AngleAxis( desiredRotation.y, Vector3.up );
				desiredQuat *= Quaternion.AngleAxis( desiredRotation.x, Vector3.right );
				desiredQuat *= Quaternion.AngleAxis( desiredRotation.z, Vector3.forward );

				Vector3 torque = HawkMathUtils.ComputeTorque( rigidbody, desiredQuat, 1.0f, 1.0f );
				rigidbody.AddTorque( torque );

				// Update current speed
				if( Mathf.Abs( input.acceleration ) <= 0.001f )
				{
					// With no throttle, speed decays to 0 at wingOutAccelerationSpeed per second.
					// With throttle 1 and a 0.02 s step, it grows by 0.2 per step, up to
					// wingOutTopSpeed.
					currentSpeed = Mathf.MoveTowards( currentSpeed, 0.0f, Time.fixedDeltaTime * wingOutAccelerationSpeed );
				}
				else
				{
					currentSpeed += (input.acceleration * wingOutAccelerationSpeed * Time.fixedDeltaTime);
				}
				currentSpeed = Mathf.Clamp( currentSpeed, 0.0f, wingOutTopSpeed );

				// Force current speed
				Vector3 forcedVelocity = transform.forward * currentSpeed;

				// During the assist, vertical velocity is taken straight from the pitched forward
				// direction. Afterwards it is blended like x and z.
				if(timeLeftAssistedTakeOff < 0.0f)
				{
					forcedVelocity.y = Mathf.Lerp( rigidbody.velocity.y, forcedVelocity.y, flyingActivatedBlend );
				}

				forcedVelocity.x = Mathf.Lerp( rigidbody.velocity.x, forcedVelocity.x, flyingActivatedBlend );
				forcedVelocity.z = Mathf.Lerp( rigidbody.velocity.z, forcedVelocity.z, flyingActivatedBlend );				

				rigidbody.velocity = forcedVelocity;
				bSimulated = true;
			}
			else
			{
				// Dropping out of the takeoff conditions means the next lift-off needs throttle
				// again.
				bAlreadyInTheAir = false;
			}

			// Rises by 0.2 per second, so a full blend takes 5 s with the wings out. Folding the
			// wings resets it to 0.
			flyingActivatedBlend += Time.fixedDeltaTime * 0.2f;
			flyingActivatedBlend = Mathf.Clamp01( flyingActivatedBlend );
		}
		else
		{
			flyingActivatedBlend = 0.0f;
		}

		if(!bSimulated)
		{
			if(bIsInWater)
			{
				Vector3 desiredRotation = rigidbody.rotation.eulerAngles;
				desiredRotation.z = 0.0f;
				desiredRotation.x = 0.0f;

				Quaternion desiredQuat = Quaternion.AngleAxis( desiredRotation.y, Vector3.up );
				desiredQuat *= Quaternion.AngleAxis( desiredRotation.x, Vector3.right );
				desiredQuat *= Quaternion.AngleAxis( desiredRotation.z, Vector3.forward );

				Vector3 torque = HawkMathUtils.ComputeTorque( rigidbody, desiredQuat, 1.0f, 1.0f );
				rigidbody.AddTorque( torque );

				// Set speed
				Vector3 force = input.acceleration * boatAcceleration * transform.forward;
				rigidbody.AddForce( force, ForceMode.Acceleration );

				// Drag grows with forward speed: 25 forward with boatTopSpeed 50 gives a drag of
				// 0.5, cut to 0.05 with the wings out.
				rigidbody.drag = Mathf.Abs( localVelocity.z ) / boatTopSpeed;
				if(bIsWingsOut)
				{
					rigidbody.drag *= 0.1f;
				}

				float desiredSteeringValue = input.steering;
				// Steering is dropped only when acceleration is exactly zero.
				if(Mathf.Abs(input.acceleration) <= 0.0f)
				{
					desiredSteeringValue = 0.0f;
				}
				Vector3 desiredSpeed = Vector3.up * desiredSteeringValue * rigidbody.mass * boatSteeringSpeed;
				// Moving backward faster than 0.05 inverts the steering torque.
				if(localVelocity.z < 0.0f && Mathf.Abs(localVelocity.z) >= 0.05f)
				{
					desiredSpeed = -desiredSpeed;
				}
				rigidbody.AddRelativeTorque( desiredSpeed );
			}
			else
			{
				if(currentSpeed >= 0.1f)
				{
					// On land, pushes the car down along its own up axis in proportion to the
					// previous step's speed.
					rigidbody.AddForce( -transform.up * 100.0f * currentSpeed );
				}
			}

			// Update current speed
			Vector3 horizontalVelocity = rigidbody.velocity;
			horizontalVelocity.y = 0.0f;
			// The next step's takeoff check uses this horizontal speed.
			currentSpeed = horizontalVelocity.magnitude;

			if(currentVehicleUpdate.bIsGrounded || bInWaterClient)
				timeLeftAssistedTakeOff = AssistedTakeOffSeconds;
		}
	}

	bool ServerSetFlyingValidate( HawkRPCValidateInfo validateInfo )
	{
		// Accepts the request only from the owner of the current driver's network object.
		if(playerVehicleRoad && playerVehicleRoad.GetDriverPlayerController() && playerVehicleRoad.GetDriverPlayerController().networkObject.GetOwner() == validateInfo.sender)
		{
			return true;
		}
		return false;
	}

	void ServerSetFlying( HawkNetReader reader, HawkRPCInfo info )
	{
		// Only the server rebroadcasts, so every client gets the state through ClientSetFlying.
		if(!networkObject.IsServer())
			return;

		bool bNewState = reader.ReadBoolean();
		networkObject.SendRPC( RPC_CLIENT_SET_FLYING, true, RPCRecievers.All, bNewState );
	}

	void ClientSetInWater( HawkNetReader reader, HawkRPCInfo info )
	{
		bInWaterClient = reader.ReadBoolean();

		if(animator)
		{
			animator.SetBool( "bInWater", bInWaterClient );
		}

		UpdateEngineParameters(playerVehicleSound);
	}

	void ClientSetFlying( HawkNetReader reader, HawkRPCInfo info )
	{
		bool bNewState = reader.ReadBoolean();
		// A repeated state is ignored, so the hint and animator are not updated twice.
		if(bIsWingsOut == bNewState)
			return;

		bIsWingsOut = bNewState;

		if(playerVehicle && playerVehicle.GetDriverPlayerController() && playerVehicle.GetDriverPlayerController().IsLocal())
		{
			OnStartedControling(playerVehicle.GetDriverPlayerController());
		}

		// Cleared on every state change. The opening animation's start event sets it again.
		bWingsOpening = false;

		if(animator)
		{
			animator.SetBool( "bFlying", bNewState );
		}

		UpdateEngineParameters(playerVehicleSound);
	}

	public override bool ShouldDestroyWhenUnderWaterTooLong()
	{
		// Keeps the car even after it has stayed underwater for a long time.
		return false;
	}
}
