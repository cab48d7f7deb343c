using UnityEngine;
using HawkNetworking;
using HawkNetworking.Utils;
using System.Collections;
using System;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization;

/// <summary>
/// Movement component for the helicopter vehicle
/// </summary>
public class PlayerHelicopterMovement : PlayerVehicleAirMovement
{
	#region Public Fields

	/// <summary>
	/// Called when the propeller rotation is updated
	/// </summary>
	public Action<PlayerHelicopterMovement, float> onSimulatePropellers;

	#endregion

	#region Serialized Fields

	/// <summary>
	/// The top propellers
	/// </summary>
	[SerializeField]
	private Transform[] topPropellers;

	/// <summary>
	/// The back propellers
	/// </summary>
	[SerializeField]
	private Transform[] backPropellers;

	/// <summary>
	/// Overrides the rigidbody's center of mass with a transform's position
	/// </summary>
	[SerializeField]
	private Transform overrideCenterOfMass;

	/// <summary>
	/// The speed of the helicpeter (forward)
	/// </summary>
	[SerializeField]
	private float speed = 2f;

	/// <summary>
	/// The speed of the helicpeter (sideways)
	/// </summary>
	[SerializeField]
	private float sideSpeed = 1f;

	/// <summary>
	/// The acceleration of the helicopter (forward)
	/// </summary>
	[SerializeField]
	private float acceleration = 1f;

	/// <summary>
	/// The acceleration of the helicopter (sideways)
	/// </summary>
	[SerializeField]
	private float sideAcceleration = 1f;

	/// <summary>
	/// The speed threshold for taking off
	/// </summary>
	[SerializeField]
	private float takeOffThreshold = 1f;

	/// <summary>
	/// The rotation target frequency
	/// </summary>
	[SerializeField]
	private float rotationTargetFrequency = 5f;

	/// <summary>
	/// The rotation target damping
	/// </summary>
	[SerializeField]
	private float rotationTargetDamping = 1f;

	/// <summary>
	/// The rotation speed
	/// </summary>
	[SerializeField]
	private float rotationSpeed = 1f;

	/// <summary>
	/// The height speed
	/// </summary>
	[SerializeField]
	private float heightSpeed = 1f;

	#endregion

	#region Private Fields

	/// <summary>
	/// Max distance the target height can be before we clamp it to the helicopter position
	/// </summary>
	private const float HEIGHT_TARGET_OUTOFRANGE_DISTANCE = 10f;

	/// <summary>
	/// The helicopter's vertical acceleration
	/// </summary>
	private const float HEIGHT_ACCELERATION = 10f;

	/// <summary>
	/// Rate at which the server sends helicopter data
	/// </summary>
	private const float ServerUpdatePackageInterval = 0.1f;

	/// <summary>
	/// The top speed of propellers when engine is on
	/// </summary>
	private const float TopPropellerSpeed = 2000f;

	/// <summary>
	/// The propeller acceleration when turning engine on
	/// </summary>
	private const float TopPropellerAcc = 400f;

	/// <summary>
	/// The propeller deceleration when turning engine off
	/// </summary>
	private const float TopPropellerDec = 300f;

	/// <summary>
	/// The threshold for taking off
	/// </summary>
	private const float TakeOffSpeed = 1400f;

	/// <summary>
	/// The collision force to destroy the helicopter
	/// </summary>
	private const float DestoryForce = 15f;

	/// <summary>
	/// The RPC called to update helicopter data
	/// </summary>
	private byte RPC_CLIENT_VEHICLE_UPDATE;

    /// <summary>
    /// The target rotation at which the helicopter wants to be at
    /// </summary>
    private Quaternion targetRotation = Quaternion.identity;

    /// <summary>
    /// The current speed of the propellers
    /// </summary>
    private float propellerSpeed;

	/// <summary>
	/// The current speed (forward) of the helicopter
	/// </summary>
	private float currentSpeed;

    /// <summary>
    /// The target height at which the helicopter wants to be at
    /// </summary>
    private float targetHeight;

	/// <summary>
	/// The current speed (sideways) of the helicopter
	/// </summary>
	private float currentSide;

	/// <summary>
	/// The current acceleration of the helicopter
	/// </summary>
	private float currentAccel;

	/// <summary>
	/// The current y angle of the helicopter
	/// </summary>
	private float currentYAngle;

	/// <summary>
	/// The current height input
	/// </summary>
	private float currentHeightInput;

	/// <summary>
	/// Speed multiplier for the helicopter
	/// </summary>
	private float speedMul = 1f;

	/// <summary>
	/// The last time the server sent a RPC_CLIENT_VEHICLE_UPDATE message
	/// </summary>
	private float serverUpdatePackageTime;

	private static readonly string[] helicopterActions = { "VehicleHeight:P", "VehicleHeight:N" };

	private PlayerHelicopter playerHelicopter;
	private PlayerHelicopterInput helicopterInput;
	private PlayerHelicopterSound helicopterSound;

	private HelicopterVehicleUpdate vehicleUpdate;
	private bool bVehicleUpdateDirty;

	private int collisionMask;
	private Coroutine properllaCoroutine;

	private Vector3 previousHeliPosition;
	private float heliCalculatedVelocity;

	#endregion

	#region Initialization

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_VEHICLE_UPDATE = networkObject.RegisterRPC(ClientVehicleUpdate);
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		// Every layer except ragdolls and dynamic objects counts as ground for crash checks, so
		// bumping into players or props never destroys the helicopter.
		collisionMask = ~LayerMask.GetMask("Ragdoll", "DynamicObject");

		playerHelicopter = GetComponent<PlayerHelicopter>();
		playerHelicopter.onEngineTurnedOn += OnEngineTurnedOn;
		playerHelicopter.onEngineTurnedOff += OnEngineTurnedOff;

		// Start the height target at the current height so the balance force does not pull the
		// helicopter up or down on the first simulated step.
		this.targetHeight = rigidbody.position.y;

		// Adjust center of mass position if we have an override transform point
		if (overrideCenterOfMass)
		{
			// The local position is used, so the override transform must be a direct child of the
			// rigidbody for the center of mass to land where it is placed.
			rigidbody.centerOfMass = overrideCenterOfMass.localPosition;
		}

		playerVehicle.onPlayerDriverChanged += OnPlayerDriverChanged;
		helicopterInput = playerHelicopter.GetPlayerHelicopterInput();
		helicopterSound = playerHelicopter.GetPlayerHelicopterSound();
	}

	protected override void OnEnable()
	{
		base.OnEnable();
	}

	protected override void OnDisable()
	{
		base.OnDisable();
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();

		// Stop propeller if it's simulating
		if (properllaCoroutine != null && NetworkCoroutine.InstanceExists)
		{
			NetworkCoroutine.Instance.StopCoroutine(properllaCoroutine);
		}
	}

	#endregion

	#region Main Update Methods

	protected override void FixedUpdate_Special()
	{
		base.FixedUpdate_Special();

		// Early return if we don't have any network object
		if (networkObject == null)
		{
			return;
		}

		// Check if we are moving to update any audio (this can be run on both server and client)
		Vector3 heliPosition = transform.position;
		// Speed is measured from the transform's movement between fixed steps rather than read
		// from the rigidbody, so it also works on clients where the body is only moved by
		// replication.
		heliCalculatedVelocity = (heliPosition - previousHeliPosition).magnitude / Time.fixedDeltaTime;
		previousHeliPosition = heliPosition;

        if (helicopterSound)
        {
			helicopterSound.SetCurrentSpeed(heliCalculatedVelocity);
        }

        if (networkObject.IsServer())
		{
			// Check to see if there is a driver then simulate helicopter with its input
			if (playerHelicopter.GetDriverPlayerController() && helicopterInput)
			{
				SimulateHelicopter(helicopterInput.GetLatestInput());
			}

			ServerSendVehicleUpdateIfDirty();
		}
	}

	/// <summary>
	/// Sends helicopter update data to clients if dirt to inform about what is going on with the helicopter
	/// </summary>
	private void ServerSendVehicleUpdateIfDirty()
	{
		// The send timer restarts even when nothing is dirty, so a change is sent at most one
		// interval (0.1s) after it happens and at most ten times per second.
		if (Time.time - serverUpdatePackageTime >= ServerUpdatePackageInterval)
		{
			serverUpdatePackageTime = Time.time;

			if (!bVehicleUpdateDirty)
			{
				return;
			}

			bVehicleUpdateDirty = false;
			// Sent unreliably to others only; the server updates its own sound just below because
			// it never receives this RPC.
			networkObject.SendRPCUnreliable(RPC_CLIENT_VEHICLE_UPDATE, RPCRecievers.Others, vehicleUpdate.SerializeNonAlloc());

			if (helicopterSound)
			{
				helicopterSound.SetCurrentAcceleration(vehicleUpdate.accelerationInput);
			}
        }
	}

	/// <summary>
	/// Corotuine used to simulate the propeller speed while the engine is turning off or starting
	/// </summary>
	private IEnumerator SimulatePropeller()
	{
		bool bMoving = true;

		while (bMoving)
        {
			// Yielding first means the speed changes starting on the frame after the engine
			// toggles.
			yield return null;

			if (playerHelicopter.IsEngineOn())
			{
				// We want to start spinning the propellers when the engine is turned on
				propellerSpeed = Mathf.MoveTowards(propellerSpeed, TopPropellerSpeed, TopPropellerAcc * Time.deltaTime);
			}
			else
			{
				// We want to stop spinning the propellers when the engine is turned off
				propellerSpeed = Mathf.MoveTowards(propellerSpeed, 0f, TopPropellerDec * Time.deltaTime);

				// We are done simulating propeller
				if (Mathf.Approximately(propellerSpeed, 0f))
				{
					bMoving = false;
                }
			}

            // This local shadows the currentSpeed field and holds the propeller speed, not the
            // flight speed.
            float currentSpeed = GetCurrentPropellerSpeed();

			// Simulate all of the propellers
			if (topPropellers != null)
			{
				foreach(Transform propeller in topPropellers)
                {
					// Rotate on the local y axis
					propeller.Rotate(Vector3.up, currentSpeed * Time.deltaTime);
				}
			}
			if (backPropellers != null)
			{
				foreach (Transform propeller in backPropellers)
				{
					// Rotate on the local x axis
					propeller.Rotate(Vector3.right, currentSpeed * Time.deltaTime);
				}
			}

			onSimulatePropellers?.Invoke(this, currentSpeed);
        }
	}

	#endregion

	#region Controller Setup

	/// <summary>
	/// Called when the helicopter driver changes
	/// </summary>
	/// <param name="actionInteract">The helicopter</param>
	/// <param name="previousDriver">The previous driver</param>
	/// <param name="currentDriver">The current driver</param>
	private void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
	{
        // Resetting the height target and the last position on every driver change keeps stale
        // values from producing a height jump or a speed spike in audio.
        targetHeight = rigidbody.position.y;
        previousHeliPosition = transform.position;

        if (currentDriver)
		{
			StartControlling(currentDriver);
		}
		else
		{
			StopControlling(previousDriver);
		}
	}

	/// <summary>
	/// Attempts to refresh our controlling setup
	/// </summary>
	private void RefreshControlling()
	{
		// Do it only on local player since we don't want to refresh it on anything else
		if (playerVehicle)
		{
			PlayerController driver = playerVehicle.GetDriverPlayerController();
			if (driver && driver.IsLocal())
			{
				// Removing before adding keeps the hints from being registered twice for the same
				// driver.
				StopControlling(driver);
				StartControlling(driver);
			}
		}
	}

	/// <summary>
	/// Attempts to start controlling the helicopter with the driver
	/// </summary>
	/// <param name="playerController">The player controller who is driving the helicopter</param>
	private void StartControlling(PlayerController playerController)
	{
		// Don't apply it if we don't have helicopter
		// Don't apply it if this is not a local player, don't want to show helicopter instructions on other player gui
		if (!playerController || !playerController.IsLocal())
		{
			return;
		}

		PlayerControllerInputHint hint = playerController.GetPlayerControllerInputHint();
		if (hint)
		{
			string upHint = LocalizationSettings.StringDatabase.GetLocalizedString("InputHints", "InputHint_Helicopter_Up");
			string downHint = LocalizationSettings.StringDatabase.GetLocalizedString("InputHints", "InputHint_Helicopter_Down");

			// Hints are keyed by this component and action name, so StopControlling must remove
			// the same two action names.
			hint.AddHint(this, helicopterActions[0], upHint, null);
			hint.AddHint(this, helicopterActions[1], downHint, null);
		}
	}

	/// <summary>
	/// Attempts to stop controlling the helicopter with the driver
	/// </summary>
	/// <param name="playerController">The player controller who was driving the helicopter</param>
	private void StopControlling(PlayerController playerController)
	{
		// Don't apply it if we don't have helicopter
		// Don't apply it if this is not a local player, don't want to show helicopter instructions on other player gui
		if (!playerController || !playerController.IsLocal())
		{
			return;
		}

		PlayerControllerInputHint hint = playerController.GetPlayerControllerInputHint();
		if (hint)
		{
			hint.RemoveHint(this, helicopterActions[0]);
			hint.RemoveHint(this, helicopterActions[1]);
		}
	}

	#endregion

	#region Simulation Methods

	/// <summary>
	/// Sets the velocity (acceleration, sideInput, yRotationAngle) of the helicopter
	/// </summary>
	/// <param name="input">The helicopter input data</param>
	private void SimulateHelicopter(HelicopterInput input)
	{
		if (!rigidbody)
		{
			return;
		}

		// When propeller is not spinning long enough, target rotation and rotation becomes 0
		// while propeller is turning, we fix any sliding with helicopter to make sure it stays in place
		float simulatedAcceleration = input.acceleration;
		// Marked dirty only on a real change, so a steady input causes no network traffic.
		if (!Mathf.Approximately(input.acceleration, vehicleUpdate.accelerationInput))
		{
			vehicleUpdate.accelerationInput = input.acceleration;
			bVehicleUpdateDirty = true;
		}
		currentSpeed = Mathf.MoveTowards(currentSpeed, simulatedAcceleration, Time.fixedDeltaTime);

		// Below 1400 * takeOffThreshold propeller speed (with the default threshold of 1, once the
		// spin-up has run 3.5s at 400 per second) the body is held at its current rotation and
		// height instead of flying.
		if (propellerSpeed < TakeOffSpeed * takeOffThreshold)
		{
			// Fix rotation
			currentYAngle = rigidbody.rotation.eulerAngles.y;
			targetRotation = rigidbody.rotation;
			// Targeting its own current rotation makes the torque only damp spinning and sliding;
			// 5 and 1 are a fixed frequency and damping, separate from the serialized ones.
			rigidbody.AddTorque(HawkMathUtils.ComputeTorque(rigidbody, targetRotation, 5f, 1f));

			// Fix height
			this.targetHeight = rigidbody.position.y;
			return;
		}

		// Each input eases toward its target by a fraction of dt times the rate per step, so for
		// example a rate of 1 at 50 steps per second closes about 2% of the gap each step.
		currentHeightInput = Mathf.Lerp(currentHeightInput, input.heightInput, Time.fixedDeltaTime * heightSpeed);
		currentAccel = Mathf.Lerp(currentAccel, input.acceleration, Time.fixedDeltaTime * acceleration);
		currentSide = Mathf.Lerp(currentSide, input.sideInput, Time.fixedDeltaTime * sideAcceleration);
		// LerpAngle keeps the turn going the short way across the 0/360 wrap.
		currentYAngle = Mathf.LerpAngle(currentYAngle, input.yRotationAngle, Time.fixedDeltaTime * rotationSpeed);

		this.targetHeight += currentHeightInput * Time.fixedDeltaTime * HEIGHT_ACCELERATION;

		// Target rotation to mimic the model movement
		targetRotation = Quaternion.AngleAxis(currentYAngle, Vector3.up);
		// Full forward input tilts the nose by 30 degrees and full side input rolls by 20 degrees,
		// only as the visual target for the balance torque.
		targetRotation *= Quaternion.AngleAxis(currentAccel * 30, Vector3.right);
		targetRotation *= Quaternion.AngleAxis(-currentSide * 20, Vector3.forward);

		// Movement
		float multipler = Time.fixedDeltaTime * 50f;
        
        rigidbody.AddForce(transform.forward * currentAccel * speed * speedMul * multipler, ForceMode.VelocityChange);
		rigidbody.AddForce(transform.right * currentSide * sideSpeed * speedMul * multipler, ForceMode.VelocityChange);
		Balance();

		// Adjust the target height in relation to helicopter position
		// We clamp it to some maximum distance so vertical acceleration is smoother
		float distY = targetHeight - rigidbody.position.y;
		// Keeps the target within 10 units of the body, so holding the height input cannot build
		// up a target that keeps pulling after release.
		if (Mathf.Abs(distY) > HEIGHT_TARGET_OUTOFRANGE_DISTANCE)
		{
			distY = Mathf.Clamp(distY, -HEIGHT_TARGET_OUTOFRANGE_DISTANCE, HEIGHT_TARGET_OUTOFRANGE_DISTANCE);
			targetHeight = rigidbody.position.y + distY;
		}
	}

	/// <summary>
	/// Stabilizes the helicopter and keeps it near it's target rotation and position
	/// </summary>
	private void Balance()
	{
		float dt = Time.fixedDeltaTime;
		Vector3 currentPos = transform.position;
		Vector3 targetPos = new Vector3(currentPos.x, targetHeight, currentPos.z);
		Vector3 currentVel = rigidbody.velocity;
		// The force needed to reach the target height in a single step after cancelling the
		// current velocity; x and z equal the current position, so it also cancels horizontal
		// drift each step.
		Vector3 vel = rigidbody.mass * (targetPos - currentPos - currentVel * dt) / dt;
		rigidbody.AddForce(vel);
		rigidbody.AddTorque(HawkMathUtils.ComputeTorque(rigidbody, targetRotation, rotationTargetFrequency, rotationTargetDamping));
	}

	#endregion
	
	#region Events

	/// <summary>
	/// Turning on our engine
	/// </summary>
	private void OnEngineTurnedOn()
	{
		// Stop any currently simulating propeller
		if (properllaCoroutine != null)
		{
			// Unlike OnEngineTurnedOff, this does not check that the coroutine runner exists
			// before using it.
			NetworkCoroutine.Instance.StopCoroutine(properllaCoroutine);
		}

		// Simulate propeller to turn on
		properllaCoroutine = NetworkCoroutine.Instance.StartCoroutine(SimulatePropeller());
	}

	/// <summary>
	/// Turning off our engine
	/// </summary>
	private void OnEngineTurnedOff()
	{
		// Only simulate the propeller while the coroutine runner still exists
		if (!NetworkCoroutine.InstanceExists)
		{
			return;
		}

        // Stop any currently simulating propeller
        if (properllaCoroutine != null)
        {
            NetworkCoroutine.Instance.StopCoroutine(properllaCoroutine);
        }

        // Simulate propeller to turn off
        properllaCoroutine = NetworkCoroutine.Instance.StartCoroutine(SimulatePropeller());
	}

	/// <summary>
	/// Handling collisions into other meshes
	/// </summary>
	/// <param name="collision"></param>
	protected override void OnCollisionEnter(Collision collision)
	{
		base.OnCollisionEnter(collision);

		// Server is only allowed to process any React logic
		if (networkObject == null)
		{
			return;
		}

		if (!networkObject.IsServer() || !rigidbody)
		{
			return;
		}

		// If we hit any other ground mesh with right layer mask and high speed, break the helicopter since it's a risky fly :P
		if ((1 << collision.gameObject.layer & collisionMask) != 0)
		{
			// Contact count is checked before GetContact(0) so a collision with no contacts does
			// not throw.
			if (collision.relativeVelocity.magnitude >= DestoryForce && collision.contactCount > 0)
			{
				// We destroy the helicopter if the crash isn't straightforward
				float dot = Vector3.Dot(-collision.GetContact(0).normal, collision.relativeVelocity.normalized);
				if (dot > -0.5f && playerHelicopter)
				{
					playerHelicopter.DestroyGameObject();
				}
			}
		}
	}

	/// <summary>
	/// Recieves the helicopter update package from server assumed the local player isn't server
	/// </summary>
	private void ClientVehicleUpdate(HawkNetReader reader, HawkRPCInfo info)
	{
		// The package is read as a length-prefixed byte block, matching SerializeNonAlloc on the
		// server.
		vehicleUpdate = vehicleUpdate.Deserialize(reader.ReadBytesAndSize());

        if (helicopterSound)
		{
			helicopterSound.SetCurrentAcceleration(vehicleUpdate.accelerationInput);
		}
	}

	#endregion

	#region Getter/Setter Methods

	/// <summary>
	/// Gets the acceleration input from server. The local call will not give you the actual acceleration input.
	/// </summary>
	/// <returns>The acceleration input</returns>
	public float GetAccelerationInput()
	{
		// The value changes only when the server marks it dirty or a client gets an update, so it
		// can lag the live input by up to one send interval.
		return vehicleUpdate.accelerationInput;
	}

	/// <summary>
	/// Gets the current propeller speed
	/// </summary>
	/// <returns>The speed</returns>
	public float GetCurrentPropellerSpeed()
	{
		return propellerSpeed;
	}

	/// <summary>
	/// Sets the speed multipler for this helicopter
	/// </summary>
	/// <param name="speedMul">The speed multiplier</param>
	public void SetSpeedMul(float speedMul)
	{
		this.speedMul = speedMul;
	}

	#endregion
}
