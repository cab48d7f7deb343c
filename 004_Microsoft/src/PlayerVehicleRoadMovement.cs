/*
 * Drives a wheeled road vehicle on the server and mirrors its state to clients. On the server,
 * each physics tick passes the driver's latest input through SimulateVehicleInput into
 * UpdateWheels, which sets steering, motor torque, brake torque and friction on each axle's wheel
 * colliders. Each frame, ServerVehicleUpdate throttles the shared VehicleUpdate, serializes it on
 * a worker thread and sends it unreliably to all receivers. Clients deserialize into that same
 * VehicleUpdate object and drive lights, sounds, smoke and interpolated wheel visuals from it.
 * bVehicleUpdateThreadReady lets only one serialize or deserialize run at a time. Wheel surfaces
 * come from a batched raycast job whose results are read on the next interval, and crashes found
 * in collisions play effects locally and are relayed by RPC.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using Object = UnityEngine.Object;

/// <summary>
/// This script controls the behavior of the vehicle (car) by using the vehicle wheel script
/// </summary>
[DisallowMultipleComponent, RequireComponent(typeof(Rigidbody))]
public class PlayerVehicleRoadMovement : PlayerVehicleLandMovement, IPlayerVehicleRoadAIMovement
{
	/// <summary>
	/// Invoked at the start of UpdateWheels with the body and the raw acceleration, before any
	/// torque, steering or brake value is computed.
	/// </summary>
	public delegate void VehicleAccelerate(Rigidbody rigidbody, float accelerate);

	/// <summary>
	/// Invoked at the end of UpdateWheels with the same arguments it received, after all wheel,
	/// light and downforce changes for that tick.
	/// </summary>
	public delegate void VehicleUpdateWheels(float acceleration, float steeringRaw, bool bForceBrake = false);

	/// <summary>
	/// Passed by ref, so a subscriber can rewrite the input before it is stored in previousInput
	/// and applied to boost and wheels.
	/// </summary>
	public delegate void VehiclePreSimulate(ref VehicleRoadInput input);

	/// <summary>
	/// Raised from OnServerCrash for each crash that passes the checks, before the CrashInterval
	/// throttle, so it can fire more often than the crash effects.
	/// </summary>
	public delegate void VehicleCrashEvent(ContactPoint point, float impactForce);

	#region Public Variables

	/// <summary>
	/// Each hook is invoked with the null-conditional operator, so having no subscribers is
	/// allowed.
	/// </summary>
	public VehicleAccelerate onAccelerate;
	public VehicleUpdateWheels onUpdateWheels;
	public VehiclePreSimulate onPreSimulate;
	public VehicleCrashEvent onServerCrashEvent;

	#endregion

	#region Private Variables

	/// <summary>
	/// RPC ids returned by RegisterRPCs; they are only valid after RegisterRPCs has run.
	/// </summary>
	private byte RPC_CLIENT_UPDATE_VEHICLE;
	private byte RPC_CLIENT_CRASH;

	/// <summary>
	/// Wheels are addressed in pairs: index i in the per-wheel arrays means axle i / 2, left when i
	/// is even, right when odd; for example index 3 is the right wheel of the second axle.
	/// </summary>
	[Header("Vehicle Movement Settings")] 
	[SerializeField] private List<AxleInfo> axleInfos; // 1 for font, 2 for rear (example)
	/// <summary>
	/// Full-lock angle in degrees, scaled down by speed in UpdateWheels; at 50 mph the scale is
	/// 0.5, so 30 becomes 15.
	/// </summary>
	[Tooltip("Maximum steering angle of the wheels")] [SerializeField]
	private float maxAngle = 30f;

	/// <summary>
	/// Multiplied by the input acceleration and damageSpeedMul; for example 900 × 1 × 0.5 gives
	/// 450.
	/// </summary>
	[Tooltip("Maximum torque applied to the driving wheels")] [SerializeField]
	private float maxTorque = 900f;

	/// <summary>
	/// Used by auto brakes and OnNoDriver; the handbrake uses its own fixed 10000 instead.
	/// </summary>
	[Tooltip("Maximum brake torque applied to the driving wheels")] [SerializeField]
	private float brakeTorque = 30000f;
	/// <summary>
	/// Motor torque is cut at or above this speed, and clients multiply the replicated speed
	/// fraction by it to rebuild mph. SetTopSpeedMPH can never raise it above defaultTopSpeedMph.
	/// </summary>
	[SerializeField] private float topSpeedMph = 100f;
	/// <summary>
	/// Multiplied by the body's speed in StickToTheGround, so the push grows with speed.
	/// </summary>
	[Tooltip("The Force to apply downwards so that car stays on track!")]
	[SerializeField] private float downForce = 100f;
	[SerializeField] private bool bAutoBreaks = true;
	[SerializeField] private Transform centerOfMassTransform;
	/// <summary>
	/// Friction stiffness used when the handbrake is off; the handbrake eases stiffness down to 0.5
	/// instead.
	/// </summary>
	[SerializeField] private float wheelStiffness = 2f;
	[SerializeField] private float forwardAsymptoteValue = 0.8f;
	[SerializeField] private float sidewayAsymptoteValue = 0.7f;
	[SerializeField] private float skidWidthMultipler = 1f;
	[SerializeField] private PlayerRumbleDataScriptableObject crashRumble;
	[SerializeField] private PlayerRumbleDataScriptableObject skidRumble;
	/// <summary>
	/// Applied as an acceleration along the vehicle's forward on each physics tick while boosting.
	/// </summary>
	[SerializeField] private float boostPow = 10f;
	/// <summary>
	/// With the default of infinity, boostLeftSeconds stays infinite after subtracting a tick, so
	/// boost never runs out.
	/// </summary>
	[SerializeField] private float boostSeconds = Mathf.Infinity;

	[Header("Visuals")] 
	[SerializeField] private ParticleSystem[] ps_accelerationSmokes;
	[SerializeField] private BaseParticle crashStaticParticlePrefab;
	[SerializeField] private BaseParticle crashVehicleParticlePrefab;
	[SerializeField] private TrailRenderer trailSkidPrefab;
	[SerializeField] private VehicleSkidTrailData trailData;

	[Header("Boost")] 
	[SerializeField] private bool bAllowBoost;
	[SerializeField] private BaseParticle[] boostParticles;

	/// <summary>
	/// About 0.067 seconds between batches of wheel surface raycasts.
	/// </summary>
	private const float UpdateWheelVehicleSurfaces = 1.0f / 15f;
	/// <summary>
	/// Minimum seconds between server state sends; also the spacing of mesh displacement checks
	/// when no mesh is touched.
	/// </summary>
	private const float NetVehicleUpdate = 0.1f;

	private float lastVehicleUpdateTime;
	private bool bRecievedVehicleUpdate;
	/// <summary>
	/// +1 or -1, set in Setup from whether the first left wheel's right axis agrees with the
	/// vehicle's; it signs the client-side wheel spin.
	/// </summary>
	private float localWheelForward;

	protected PlayerVehicleRoad playerVehicleRoad;
	protected PlayerVehicleRoadSound playerVehicleSound;
	protected IVehicleRoadInput playerInput;
	protected PlayerVehicleRoadLight playerVehicleRoadLight;

	/// <summary>
	/// One instance is both the server's send buffer and the clients' receive target; created in
	/// OnAwakeSetup, so every later method may assume it exists.
	/// </summary>
	protected VehicleUpdate currentVehicleUpdate;

	/// <summary>
	/// Holds the Time.time of the last received update; driverless clients stop refreshing wheel
	/// visuals one second after it.
	/// </summary>
	private float timeSinceVehicleUpdateRecieved;
	/// <summary>
	/// Forces a send on the next allowed interval even without a driver; set when a replicated flag
	/// changes or the integer speed is above zero.
	/// </summary>
	private bool bVehicleUpdateDirty;

	/// <summary>
	/// The first left wheel visual's authored local rotation, captured in Setup and combined with
	/// each built spin and steer rotation so the model keeps its orientation.
	/// </summary>
	private Quaternion visualWheelOffset;
	private float damageSpeedMul = 1f;

	private float lastSurfaceUpdateTime;
	private float lastWheelSurfaceUpdateTime;

	/// <summary>
	/// Boost budget in seconds: drained while boosting and refilled while the boost button is not
	/// held.
	/// </summary>
	private float boostLeftSeconds;
	/// <summary>
	/// When false, FixedUpdate_Special stops feeding driver input; Reset turns it back on.
	/// </summary>
	private bool bFixedUpdate = true;

	private WobblySurface currentWobblySurface;

	/// <summary>
	/// Besides the hill push, this value 10 also serves as a per-second rate for stiffness changes
	/// and for the visual steer lerp.
	/// </summary>
	private const float HillStartForce = 10f;
	/// <summary>
	/// The hill push only acts below 25 mph, and only on vehicles whose top speed is at least 25
	/// mph.
	/// </summary>
	private const float HillMaxBoostMPH = 25f;

	/// <summary>
	/// Tilt in degrees between world up and the vehicle's up needed before the hill push applies.
	/// </summary>
	private const float MinHill = 5f;
	/// <summary>
	/// Steering scale is 1 − |speed| / 100, floored at 0.2; at 80 mph and above it reaches that
	/// floor.
	/// </summary>
	private const float SlowTurningAtMPH = 100f;

	/// <summary>
	/// Static and computed once by the first instance that finds it still zero; it holds every
	/// layer except Ragdoll and DynamicObject.
	/// </summary>
	private static int CrashMask;

	private float crashTime;
	/// <summary>
	/// Minimum seconds between crash effects and crash RPCs from one vehicle.
	/// </summary>
	private const float CrashInterval = 0.5f;

	/// <summary>
	/// A grounded wheel whose absolute sideways slip is at or above this counts as skidding, but
	/// only at skid speed.
	/// </summary>
	private const float SidewaysSlipSkid = 0.12f;

	/// <summary>
	/// Persistent arrays with one entry per wheel, allocated on the first UpdateWheelSurfaces call
	/// and disposed in OnDestroy after the job is completed.
	/// </summary>
	private NativeArray<RaycastCommand> wheelSurfaceCommands;
	private NativeArray<RaycastHit> wheelSurfaceHits;
	private JobHandle wheelSurfaceJobHandle;

	/// <summary>
	/// Seconds between the single body raycast that picks the surface used for skid sounds.
	/// </summary>
	private const float SurfaceUpdateInterval = 0.2f;

	/// <summary>
	/// Minimum absolute speed in mph for slip to count as a skid; the handbrake bypasses it.
	/// </summary>
	private const float SkidMinSpeed = 30f;

	/// <summary>
	/// Makes Setup run its body once, however many enable changes call it.
	/// </summary>
	private bool bSetup;

	/// <summary>
	/// When true, driverless vehicles update wheel visuals every frame instead of every 0.1
	/// seconds.
	/// </summary>
	private bool bSmoothWheelsOverride;

	/// <summary>
	/// Static and shared by all vehicles; loaded from Resources the first time a wheel is toggled.
	/// </summary>
	private static PhysicMaterial NoDriverWheelMaterial;

	/// <summary>
	/// Captured from the inspector value in OnAwakeSetup; the upper bound for SetTopSpeedMPH and
	/// the value Reset restores.
	/// </summary>
	private float defaultTopSpeedMph;

	/// <summary>
	/// Last simulated input after pre-simulate hooks; IsReversing reads its acceleration.
	/// </summary>
	private VehicleRoadInput previousInput;

	/// <summary>
	/// Stored once so every send and receive passes the same delegate instead of converting the
	/// method group again each time.
	/// </summary>
	private OnThreadSerialized serializeVehicleUpdateCallback;
	private OnThreadDeserialized deserializeVehicleUpdateCallback;

	/// <summary>
	/// Driverless vehicles refresh wheel visuals, trails and surface at most this often, unless the
	/// smooth override is on.
	/// </summary>
	private const float NonPlayerVehicleVisualUpdateInterval = 0.1f;
	private float nonPlayerVehicleUpdateTime;

	private PlayersRumbleInstance skiddingRumbleInstance;

	/// <summary>
	/// Compared with the current grounded flag in UpdateSkidTrails to detect the frame the vehicle
	/// lands.
	/// </summary>
	private bool bPreviousGrounded = true;
	/// <summary>
	/// Shared gate for both directions: false while a serialize (server) or deserialize (client)
	/// runs on a worker thread, true again in its callback.
	/// </summary>
	private bool bVehicleUpdateThreadReady = true;
	/// <summary>
	/// Displacement meshes touched at the last check and at this check; diffing the two lists
	/// produces the enter and exit calls.
	/// </summary>
	private List<MeshGroundDisplacement> previousDisplacements = new(2);
	private List<MeshGroundDisplacement> touchingDisplacements = new(2);

	/// <summary>
	/// Current friction stiffness written into every wheel's curves each tick; moves toward 0.5
	/// under the handbrake.
	/// </summary>
	private float wheelStiffnessTarget;

	private float lastMeshGroundDisplacementCheck;

	/// <summary>
	/// Client-side accumulated spin in degrees, built from the replicated speed since clients have
	/// no wheel physics.
	/// </summary>
	private float localWheelSpin;

	public PlayerVehicleRoadMovement()
	{
		serializeVehicleUpdateCallback = OnSerializeVehicleUpdate;
		deserializeVehicleUpdateCallback = OnDeserializedVehicleUpdate;
	}

	#endregion

	/// <summary>
	/// Runs the base setup, then caches the road component and default top speed, creates the
	/// shared update object, and subscribes to driver and engine events; Setup is left to the first
	/// enable change.
	/// </summary>
	protected override void OnAwakeSetup()
	{
		base.OnAwakeSetup();

		// Zero means no instance has computed the static mask yet.
		if (CrashMask == 0)
			CrashMask = ~LayerMask.GetMask("Ragdoll", "DynamicObject");

		// Get Components
		playerVehicleRoad = GetComponent<PlayerVehicleRoad>();

		// Read before any SetTopSpeedMPH call, so the clamp's upper bound is the inspector value.
		defaultTopSpeedMph = topSpeedMph;

		// Must exist before OnVehicleEnabledChanged or UpdateVisuals write into it.
		currentVehicleUpdate = new VehicleUpdate(this);

		if (playerVehicleRoad)
		{
			playerVehicleRoad.onPlayerEntered.AddCallback(OnPlayerEntered);
			playerVehicleRoad.onPlayerExited.AddCallback(OnPlayerExited);
			playerVehicleRoad.onPlayerDriverChanged += OnPlayerDriverChanged;

			playerVehicleRoad.onEngineOn.AddCallback(OnEngineOn);
			playerVehicleRoad.onEngineOff.AddCallback(OnEngineOff);
		}
	}

	/// <summary>
	/// Initializes the wheel colliders
	/// </summary>
	void Setup()
	{
		// Guards against repeated calls from OnVehicleEnabledChanged.
		if (bSetup)
			return;
		bSetup = true;

		// Get Components
		rigidbody = GetComponent<Rigidbody>();
		playerInput = GetComponent<IVehicleRoadInput>();
		playerVehicleSound = GetComponent<PlayerVehicleRoadSound>();
		playerVehicleRoadLight = GetComponent<PlayerVehicleRoadLight>();

		// Update Parameters
		if (centerOfMassTransform)
			rigidbody.centerOfMass = centerOfMassTransform.localPosition;

		// Every wheel collider is expected to have its visual model as child 0, here and
		// throughout.
		if (axleInfos.Count > 0)
		{
			visualWheelOffset = axleInfos[0].leftWheel.transform.GetChild(0).localRotation;
			// A dot product of 0 or more means the axes agree and gives +1; otherwise -1.
			localWheelForward = Vector3.Dot(transform.right, axleInfos[0].leftWheel.transform.right) >= 0f ? 1f : -1f;
		}
	}

	/// <summary>
	/// The returned ids are stored for the SendRPCUnreliable calls in OnSerializeVehicleUpdate and
	/// OnServerCrash.
	/// </summary>
	public override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_UPDATE_VEHICLE = networkObject.RegisterRPC(ClientRoadVehicleUpdate);
		RPC_CLIENT_CRASH = networkObject.RegisterRPC(ClientCrash);
	}

	public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		// Called with forced calculation by default, so wheel poses and grounded state are filled
		// in from the colliders on every peer.
		UpdateWheelVisuals();
		// Every vehicle starts with a full boost budget.
		boostLeftSeconds = boostSeconds;

		// We do this here because GameInstance.InstancesReady is who sets the singleton so we create with an assumption on that.
		// Otherwise the methods in the singleton are null
		skiddingRumbleInstance = new PlayersRumbleInstance(skidRumble);

		// Stored in a static, so all vehicles share the last fetched text from the InputHints
		// table.
		if (bAllowBoost)
			VehicleBoostText = LocalizationSettings.StringDatabase.GetLocalizedString("InputHints", "InputHint_VehicleBoost");
	}

	/// <summary>
	/// Stops and releases the skid rumble, then completes the raycast job before disposing its
	/// arrays, because a scheduled job may still be writing into them.
	/// </summary>
	protected override void OnDestroy()
	{
		base.OnDestroy();

		if (skiddingRumbleInstance != null)
		{
			skiddingRumbleInstance.Stop();
			skiddingRumbleInstance.Release();
		}

		wheelSurfaceJobHandle.Complete();

		if (wheelSurfaceCommands.IsCreated)
			wheelSurfaceCommands.Dispose();

		if (wheelSurfaceHits.IsCreated)
			wheelSurfaceHits.Dispose();
	}

	/// <summary>
	/// Cleans up the skid trails
	/// </summary>
	private void DisposeSkidTrails(bool bForceDestroy = false)
	{
		if (bIsDestroyed)
			return;

		for (int i = 0; i < axleInfos.Count; i++)
		{
			if (axleInfos[i].leftSkidInstance)
			{
				if (!bForceDestroy)
				{
					axleInfos[i].leftSkidInstance.transform.parent = null;
					axleInfos[i].leftSkidInstance.emitting = false;
					axleInfos[i].leftSkidInstance.autodestruct = true;
				}
				else
				{
					Destroy(axleInfos[i].leftSkidInstance.gameObject);
				}

				axleInfos[i].leftSkidInstance = null;
			}

			if (axleInfos[i].rightSkidInstance)
			{
				if (!bForceDestroy)
				{
					axleInfos[i].rightSkidInstance.transform.parent = null;
					axleInfos[i].rightSkidInstance.emitting = false;
					axleInfos[i].rightSkidInstance.autodestruct = true;
				}
				else
				{
					Destroy(axleInfos[i].rightSkidInstance.gameObject);
				}

				axleInfos[i].rightSkidInstance = null;
			}
		}
	}

	/// <summary>
	/// Only the server simulates, and only while a driver is present; clients get the results
	/// through the replicated update.
	/// </summary>
	protected override void FixedUpdate_Special()
	{
		base.FixedUpdate_Special();

		if (networkObject == null)
			return;

		if (networkObject.IsServer())
		{
			if (bFixedUpdate && playerVehicleRoad.GetDriverPlayerController())
				SimulateVehicleInput(playerInput.GetLatestInput());
		}
	}

	/// <summary>
	/// Pushes along the vehicle's down with a force proportional to speed; for example downForce
	/// 100 at 20 m/s gives 2000. Below 0.1 m/s nothing is applied.
	/// </summary>
	private void StickToTheGround()
	{
		if (!rigidbody)
			return;
		float currentVelocity = rigidbody.velocity.magnitude;
		if (currentVelocity < 0.1f)
			return;
		rigidbody.AddForce(-transform.up * downForce * currentVelocity);
	}

	/// <summary>
	/// Only local players are added to the skid rumble, since rumble plays on this machine's
	/// controllers.
	/// </summary>
	private void OnPlayerEntered(PlayerController controller)
	{
		if (controller && controller.IsLocal())
		{
			skiddingRumbleInstance?.Add(controller);
		}
	}

	/// <summary>
	/// Leaving removes the local player from the rumble and clears the boost hint it may have
	/// shown.
	/// </summary>
	private void OnPlayerExited(PlayerController controller)
	{
		if (controller && controller.IsLocal())
		{
			skiddingRumbleInstance?.Remove(controller);

			// Remove Boost Input Hint
			SetBoostInputHintVisible(controller, false);
		}
	}

	/// <summary>
	/// Clearing the driver cuts motor torque and may brake the wheels through OnNoDriver.
	/// </summary>
	protected virtual void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
	{
		if (currentDriver == null)
			OnNoDriver();
	}

	/// <summary>
	/// Setup must run first because it fills the rigidbody that HandleEnabledWheel nudges. Boost
	/// flags are cleared, visuals refreshed without displacement checks, and skid rumble stopped.
	/// </summary>
	protected override void OnVehicleEnabledChanged(bool bVehicleEnabled)
	{
		base.OnVehicleEnabledChanged(bVehicleEnabled);

		Setup();

		foreach (AxleInfo axleInfo in axleInfos)
		{
			HandleEnabledWheel(axleInfo.leftWheel, bVehicleEnabled);
			HandleEnabledWheel(axleInfo.rightWheel, bVehicleEnabled);
		}

		currentVehicleUpdate.bShowBoostHint = false;
		currentVehicleUpdate.bBoosting = false;

		UpdateWheelVisuals(false, false);

		// Stop Rumble
		skiddingRumbleInstance?.SetPlaying(false);
	}

	/// <summary>
	/// Skips missing or inactive wheels. A sphere collider on the visual child, added once with its
	/// radius enlarged by 5%, is enabled exactly while the wheel collider is disabled, so the
	/// vehicle rests on its visuals with the no-driver material.
	/// </summary>
	private void HandleEnabledWheel(WheelCollider collider, bool bEnabled)
	{
		if (!collider || !collider.gameObject.activeInHierarchy)
			return;

		collider.enabled = bEnabled;

		if (!NoDriverWheelMaterial)
			NoDriverWheelMaterial = Resources.Load<PhysicMaterial>("PhysicsMaterial/Vehicle/WheelNoDriver");

		// Add No Driver Wheel Collider
		Transform visuals = collider.transform.GetChild(0);
		SphereCollider sphereCollider = visuals.GetComponent<SphereCollider>();
		if (!sphereCollider)
		{
			sphereCollider = visuals.gameObject.AddComponent<SphereCollider>();
			sphereCollider.radius += sphereCollider.radius * 0.05f;
		}

		if (sphereCollider)
		{
			sphereCollider.sharedMaterial = NoDriverWheelMaterial;
			sphereCollider.enabled = !bEnabled;
		}

		// Upward nudge at the wheel
		if (bEnabled && rigidbody)
			rigidbody.AddForceAtPosition(Vector3.up * 1f, collider.transform.position, ForceMode.VelocityChange);
	}

	/// <summary>
	/// The server first sends state when due, then every peer refreshes its visuals from the same
	/// update object.
	/// </summary>
	protected override void Update_Special()
	{
		base.Update_Special();

		if (networkObject == null)
			return;

		if (networkObject.IsServer())
			ServerVehicleUpdate();

		UpdateVisuals();
	}

	/// <summary>
	/// Boost visuals and surface raycasts run every frame. A driverless vehicle stops updating
	/// wheels once a client has heard nothing for a second or the server's body is nearly still;
	/// otherwise driverless refreshes are throttled to 0.1 seconds.
	/// </summary>
	protected virtual void UpdateVisuals()
	{
		bool bIsServer = networkObject.IsServer();

		UpdateBoostVisual();

		UpdateWheelSurfaces();

		bool bHasDriver = playerVehicle.GetDriverPlayerController();

		if (!bHasDriver)
		{
			// && binds tighter than ||, so this is two separate cases: a client with stale data,
			// or a server whose squared velocity is at most 0.1.
			if (!bIsServer && (Time.time - timeSinceVehicleUpdateRecieved) > 1f ||
				bIsServer && rigidbody.velocity.sqrMagnitude <= 0.1f)
				return;
		}

		if (bHasDriver || bSmoothWheelsOverride || (Time.time - nonPlayerVehicleUpdateTime) >= NonPlayerVehicleVisualUpdateInterval)
		{
			nonPlayerVehicleUpdateTime = Time.time;

			UpdateWheelVisuals(false);
			UpdateSkidTrails();
			UpdateWobblySurfaceMaterial();
		}
	}

	/// <summary>
	/// Pipelined: each call reads the hits of the batch scheduled on the previous call, then
	/// schedules the next, so wheel surfaces lag by one interval. On the first call the new hit
	/// array has no colliders, so every wheel reads as General.
	/// </summary>
	private void UpdateWheelSurfaces()
	{
		if (Time.time - lastWheelSurfaceUpdateTime <= UpdateWheelVehicleSurfaces)
			return;

		if (bIsDestroyed)
			return;

		lastWheelSurfaceUpdateTime = Time.time;

		if (!wheelSurfaceCommands.IsCreated)
		{
			// Sized from the axle count at first allocation, two rays per axle.
			wheelSurfaceCommands = new NativeArray<RaycastCommand>(axleInfos.Count * 2, Allocator.Persistent);
			wheelSurfaceHits = new NativeArray<RaycastHit>(axleInfos.Count * 2, Allocator.Persistent);
		}
		else if (!wheelSurfaceJobHandle.IsCompleted)
			return;

		// A finished job must still be completed before its results are read.
		wheelSurfaceJobHandle.Complete();

		// Results of last job
		for (int i = 0; i < wheelSurfaceHits.Length; i++)
		{
			RaycastHit hit = wheelSurfaceHits[i];

			// Get Hit Surface
			WobblySurface surface = WobblySurface.General;
			// i / 2 and i % 2 follow the same axle and side mapping that the commands below are
			// built with.
			AxleInfo currentAxle = axleInfos[i / 2];
			bool bLeft = i % 2 == 0;
			if (hit.collider)
			{
				// On terrain, the layer is looked up at the vehicle's position rather than at the
				// hit point.
				if (hit.collider.TryGetComponent(out Terrain terrain))
				{
					TerrainLayer terrainLayer = WobblyTerrainSurfaceMaterial.GetTerrainLayer(terrain, transform.position);
					surface = TerrainLayerSurfaceManager.Instance.GetWobblySurface(terrainLayer);
				}
				else if (hit.collider.TryGetComponent(out WobblySurfaceMaterial material))
				{
					surface = material.GetWobblySurface();
				}
				else surface = WobblySurface.General;
			}

			// Change the surface
			if (bLeft)
			{
				// A surface change ends the current trail in place, so the next skid starts a
				// fresh trail from the new surface's prefab.
				if (currentAxle.leftWheelSurface != surface)
				{
					// Dispose the skid trail
					if (currentAxle.leftSkidInstance)
					{
						currentAxle.leftSkidInstance.transform.parent = null;
						currentAxle.leftSkidInstance.autodestruct = true;
						currentAxle.leftSkidInstance.emitting = false;
						currentAxle.leftSkidInstance = null;
					}

					currentAxle.leftWheelSurface = surface;
				}
			}
			else if (currentAxle.rightWheelSurface != surface)
			{
				// Dispose the skid trail
				if (currentAxle.rightSkidInstance)
				{
					currentAxle.rightSkidInstance.transform.parent = null;
					currentAxle.rightSkidInstance.autodestruct = true;
					currentAxle.rightSkidInstance.emitting = false;
					currentAxle.rightSkidInstance = null;
				}

				currentAxle.rightWheelSurface = surface;
			}
		}

		// Create new commands
		for (int i = 0; i < wheelSurfaceCommands.Length; i++)
		{
			AxleInfo currentAxle = axleInfos[i / 2];
			WheelCollider collider = i % 2 == 0 ? currentAxle.leftWheel : currentAxle.rightWheel;
			Transform visuals = collider.transform.GetChild(0);
			// Casts straight down from the visual wheel's center for twice the wheel radius, on
			// all layers in int.MaxValue, keeping one hit.
			wheelSurfaceCommands[i] = new RaycastCommand(visuals.position, Vector3.down, collider.radius * 2,
				int.MaxValue, 1);
		}

		// Schedule a query for the next update
		wheelSurfaceJobHandle = RaycastCommand.ScheduleBatch(wheelSurfaceCommands, wheelSurfaceHits, 1);
	}

	/// <summary>
	/// Runs every frame on every peer, driven by the replicated boost flag, so clients show boost
	/// particles too.
	/// </summary>
	private void UpdateBoostVisual()
	{
		if (currentVehicleUpdate.bBoosting)
			for (int i = 0; i < boostParticles.Length; i++)
				boostParticles[i].Play();
		else
			for (int i = 0; i < boostParticles.Length; i++)
				boostParticles[i].Stop();

		// Update Boost Input Hint
		SetBoostInputHintVisible(playerVehicle.GetDriverPlayerController(), currentVehicleUpdate.bShowBoostHint);
	}

	/// <summary>
	/// Every 0.2 seconds one ray is cast down 5 units from just above the vehicle's origin,
	/// ignoring triggers; on a miss the previous surface is kept. This surface drives the skid and
	/// landing sounds.
	/// </summary>
	private void UpdateWobblySurfaceMaterial()
	{
		// Update the Surface Material
		if (Time.time - lastSurfaceUpdateTime >= SurfaceUpdateInterval)
		{
			lastSurfaceUpdateTime = Time.time;

			if (Physics.Raycast(transform.position + new Vector3(0f, .1f, 0f), Vector3.down, out RaycastHit hit, 5f,
					int.MaxValue, QueryTriggerInteraction.Ignore))
			{
				if (hit.collider.TryGetComponent(out Terrain terrain))
				{
					TerrainLayer terrainLayer = WobblyTerrainSurfaceMaterial.GetTerrainLayer(terrain, transform.position);
					currentWobblySurface = TerrainLayerSurfaceManager.Instance.GetWobblySurface(terrainLayer);
				}
				else if (hit.collider.TryGetComponent(out WobblySurfaceMaterial material))
				{
					currentWobblySurface = material.GetWobblySurface();
				}
				else currentWobblySurface = WobblySurface.General;
			}
		}
	}

	/// <summary>
	/// Updates the wheel skid visual trails
	/// </summary>
	private void UpdateSkidTrails()
	{
		// Skip Trail Conditions, vehicle is destroyed, no trail prefab
		if (!trailSkidPrefab || !playerVehicleRoad || bIsDestroyed || !enabled)
			return;

		bool bSkid = false;

		// True only on the frame the grounded flag changes; combined with being grounded below it
		// means a landing.
		bool bHasGrounded = bPreviousGrounded != currentVehicleUpdate.bIsGrounded;
		bPreviousGrounded = currentVehicleUpdate.bIsGrounded;

		// Update Skid Trails
		for (int i = 0; i < currentVehicleUpdate.wheelSkidding.Length; i++)
		{
			AxleInfo currentAxle = axleInfos[i / 2];
			bool bLeft = i % 2 == 0;
			TrailRenderer skidInstance;
			WobblySurface wheelSurface;
			if (bLeft)
			{
				skidInstance = currentAxle.leftSkidInstance;
				wheelSurface = currentAxle.leftWheelSurface;
			}
			else
			{
				skidInstance = currentAxle.rightSkidInstance;
				wheelSurface = currentAxle.rightWheelSurface;
			}

			// Do we have a skid
			if (currentVehicleUpdate.wheelSkidding[i] && playerVehicleRoad.IsEngineOn())
			{
				WheelCollider collider = bLeft ? currentAxle.leftWheel : currentAxle.rightWheel;
				// New Trail
				if (!skidInstance && collider)
				{
					// The trail gets an extra 90 degrees about its local X on top of the wheel
					// collider's rotation.
					Quaternion flipOrientation = Quaternion.AngleAxis(90f, Vector3.right);
					TrailRenderer trailPrefab = null;
					// A per-surface prefab from the trail data wins; trailSkidPrefab is the
					// fallback.
					if (trailData)
						trailPrefab = trailData.GetTrailPrefab(wheelSurface);
					if (!trailPrefab)
						trailPrefab = trailSkidPrefab;

					if (!trailPrefab)
						continue;

					// Create New Skid Trail Instance

					Transform visuals = collider.transform.GetChild(0);
					// Placed 0.03 above the bottom of the visual wheel and parented to the wheel
					// collider so it follows the vehicle.
					skidInstance = Instantiate(trailPrefab, visuals.position + Vector3.down * (collider.radius - 0.03f),
						collider.transform.rotation, collider.transform);
					skidInstance.transform.localRotation *= flipOrientation;
					if (bLeft)
						currentAxle.leftSkidInstance = skidInstance;
					else
						currentAxle.rightSkidInstance = skidInstance;

					if (skidInstance != null)
						skidInstance.widthMultiplier = skidWidthMultipler;
				}

				// Update Trail
				if (skidInstance != null && collider)
				{
					Transform visuals = collider.transform.GetChild(0);
					// Re-placed every frame because the visual wheel moves with the suspension.
					skidInstance.transform.position =
						visuals.position + Vector3.down * (collider.radius - 0.03f);
					skidInstance.emitting = true;
					bSkid |= true;
				}
			}
			// Stop Trail
			else if (skidInstance != null)
			{
				skidInstance.emitting = false;
				bSkid |= false;
			}
		}

		// Update Rumble
		skiddingRumbleInstance?.SetPlaying(bSkid && currentVehicleUpdate.bHandBrake &&
		                                   Mathf.Abs(currentVehicleUpdate.currentSpeedInput) > 0.01f);

		// Sound Skidding
		if (playerVehicleSound)
		{
			playerVehicleSound.SetSkidding(bSkid, currentWobblySurface);

			// A landing sound plays only when the vehicle has just become grounded, not when it
			// leaves the ground.
			if (bHasGrounded && currentVehicleUpdate.bIsGrounded)
				playerVehicleSound.PlayVehicleSkidGround(currentWobblySurface);
		}
	}

	#region Networking

	/// <summary>
	/// Stores speed as a fraction of top speed, e.g. 50 of 100 mph gives 0.5, which clients scale
	/// back. A still, driverless vehicle sends nothing, and sends are at least 0.1 seconds apart.
	/// Engine sound is set even with no players connected, but serialization only starts when some
	/// are.
	/// </summary>
	void ServerVehicleUpdate()
	{
		if (!networkObject.IsServer() || !bVehicleUpdateThreadReady)
			return;

		float currentSpeed = GetCurrentSpeed();
		currentVehicleUpdate.currentSpeedInput = currentSpeed / topSpeedMph;

		// this is to make sure the vehicle is a complete rest when not moving
		if (!bVehicleUpdateDirty)
			bVehicleUpdateDirty = (int)currentSpeed > 0;

		if (!bVehicleUpdateDirty && !playerVehicleRoad.GetDriverPlayerController())
			return;

		if (Time.time - lastVehicleUpdateTime < NetVehicleUpdate)
			return;

		bVehicleUpdateDirty = false;
		lastVehicleUpdateTime = Time.time;

		if (playerVehicleSound)
			playerVehicleSound.SetCurrentSpeedMPH(currentSpeed, currentVehicleUpdate.bAccelerate);

		if (!networkObject.GetNetworkManager().HasPlayersConnected())
			return;

		// Closed here and reopened in OnSerializeVehicleUpdate; until then every call returns
		// early, so one serialization runs at a time.
		bVehicleUpdateThreadReady = false;
		currentVehicleUpdate.SerializeThread(serializeVehicleUpdateCallback, true);
	}

	/// <summary>
	/// Runs when the worker-thread serialization finishes. The Unity null check on this skips a
	/// component destroyed meanwhile; otherwise the gate reopens and the bytes go out.
	/// </summary>
	private void OnSerializeVehicleUpdate(ArraySegment<byte> data)
	{
		// Handle if object is destroyed before thread callback
		if (!this)
			return;

		bVehicleUpdateThreadReady = true;
		networkObject.SendRPCUnreliable(RPC_CLIENT_UPDATE_VEHICLE, RPCRecievers.All, data);
	}

	#endregion

	/// <summary>
	/// Order matters: hooks may rewrite the input first, then it is stored, the horn is set, the
	/// boost budget updated, boost force added, wheels driven, and the subclass hook called last
	/// with the final input.
	/// </summary>
	public void SimulateVehicleInput(VehicleRoadInput input)
	{
		onPreSimulate?.Invoke(ref input);

		previousInput = input;

		if (playerVehicleRoad != null)
		{
			playerVehicleRoad.Horn(input.bHorn, false);
		}

		bool bBoost = false;
		// Holding boost with an empty budget neither boosts nor refills, because refilling only
		// happens while the button is released. Refilling can overshoot boostSeconds by at most
		// one tick.
		if (bAllowBoost && input.bBoost)
		{
			if (boostLeftSeconds > 0f)
			{
				boostLeftSeconds -= Time.fixedDeltaTime;
				bBoost = true;
			}
		}
		else if (boostLeftSeconds < boostSeconds)
			boostLeftSeconds += Time.fixedDeltaTime;

		// The hint shows whenever boost is allowed and the vehicle is not boosting right now.
		currentVehicleUpdate.bShowBoostHint = bAllowBoost && !bBoost;
		if (currentVehicleUpdate.bBoosting != bBoost)
		{
			bVehicleUpdateDirty = true;
			currentVehicleUpdate.bBoosting = bBoost;
		}

		if (bBoost)
			rigidbody.AddForce(transform.forward * boostPow, ForceMode.Acceleration);

		UpdateWheels(input.acceleration, input.steering, input.bHandbrake);
		
		OnSimulateVehicleInput(input);
	}

	protected virtual void OnSimulateVehicleInput(VehicleRoadInput input)
	{
	}

	// Called every physics tick, generally just for Physics
	public void UpdateWheels(float acceleration, float steeringRaw, bool bHandBrake = false)
	{
		// Signed mph: on the server it is the forward component of velocity, so reversing gives a
		// negative value.
		float currentVehicleSpeed = GetCurrentSpeed();

		onAccelerate?.Invoke(rigidbody, acceleration);

		// The closer we are to being stationary, the more steering should be. 
		// The faster we go, the more we should reduce the angle. This is to make sure that
		// we don't make very fast corners at high speeds. Or very slow corners at 0km/h. 
		float speedMult = Mathf.Clamp(1f - Mathf.Abs(currentVehicleSpeed) / SlowTurningAtMPH, 0.2f, 1f);

		// Adjust Torgue by by Damage
		float accelMotorTorque = maxTorque * acceleration * damageSpeedMul;

		// Bounce up a little when we start on a steep hill
		if (Mathf.Abs(currentVehicleSpeed) <= HillMaxBoostMPH && Mathf.Abs(accelMotorTorque) > 1.0f && !bHandBrake
		                                                      && topSpeedMph >= HillMaxBoostMPH &&
		                                                      Mathf.Abs(Vector3.Angle(Vector3.up, transform.up)) >=
		                                                      MinHill)
		{
			// Pushes along forward in the throttle's direction at 10 units per second squared.
			rigidbody.AddForce(transform.forward * HillStartForce * Mathf.Sign(accelMotorTorque),
				ForceMode.Acceleration);
		}

		float steeringAngle = speedMult * steeringRaw * maxAngle;
		currentVehicleUpdate.currentSteer = steeringRaw;

		bool bPreviousAccelerate = currentVehicleUpdate.bAccelerate;
		// Only forward throttle counts; reverse throttle gives negative torque and leaves this
		// false.
		currentVehicleUpdate.bAccelerate = accelMotorTorque > 0.01f;
		if (bPreviousAccelerate != currentVehicleUpdate.bAccelerate)
			bVehicleUpdateDirty = true;

		// Brake when nearly still with no throttle, or when the torque sign differs from the sign
		// of speed plus acceleration. Examples: 20 mph with -1 gives torque sign -1 against
		// sign(19) = +1, braking; -10 mph with -1 gives -1 and -1, reversing without braking.
		// Mathf.Sign(0) is +1, so coasting at -5 mph also brakes.
		bool bBrakeLight = (Mathf.Abs(currentVehicleSpeed) < 0.1f && Mathf.Approximately(acceleration, 0f))
		                   || Mathf.Sign(accelMotorTorque) != Mathf.Sign(currentVehicleSpeed + acceleration);

		bool bReverse = currentVehicleSpeed < -0.1f;

		if (currentVehicleUpdate.bAccelerate)
		{
			EnableAccelerationSmoke();
		}
		else
		{
			DisableAccelerationSmoke();
		}

		float vehicleTopSpeed = topSpeedMph;
		// In water the torque cutoff drops to 20%, for example 100 mph becomes 20.
		if (IsInWater())
			vehicleTopSpeed = topSpeedMph * 0.2f;

		// Only motor torque is cut; brake torque is still set below.
		if (Mathf.Abs(currentVehicleSpeed) >= vehicleTopSpeed)
			accelMotorTorque = 0f;

		currentVehicleUpdate.bHandBrake = bHandBrake;
        
		float newWheelStiffness;
		// Engaging the handbrake eases stiffness toward 0.5 at 10 per second, e.g. from 2 to 0.5
		// in 0.15 seconds; releasing it snaps stiffness straight back to wheelStiffness because
		// both values are set together.
		if (bHandBrake)
		{
			newWheelStiffness = 0.5f;
		}
		else
		{
			wheelStiffnessTarget = newWheelStiffness = wheelStiffness;
		}

		wheelStiffnessTarget = Mathf.MoveTowards(wheelStiffnessTarget, newWheelStiffness, Time.fixedDeltaTime * HillStartForce);
		
		for (int i = 0; i < axleInfos.Count; i++)
		{
			AxleInfo axleInfo = axleInfos[i];
			if (axleInfo.bSteering)
			{
				// Inverted axles steer opposite to the others by the same angle.
				float finalSteeringAngle = (axleInfo.bInvertSteering ? -1f : 1f) * steeringAngle;
				axleInfo.leftWheel.steerAngle = finalSteeringAngle;
				axleInfo.rightWheel.steerAngle = finalSteeringAngle;
			}

			// Handbrake
			if (bHandBrake && axleInfo.bHandbrake)
			{
				axleInfo.leftWheel.brakeTorque = 10000;
				axleInfo.rightWheel.brakeTorque = 10000;
			}
			// Autobreaks
			else if (bBrakeLight && bAutoBreaks)
			{
				axleInfo.leftWheel.brakeTorque = brakeTorque;
				axleInfo.rightWheel.brakeTorque = brakeTorque;
				if (axleInfo.bMotor)
				{
					axleInfo.leftWheel.motorTorque = 0f;
					axleInfo.rightWheel.motorTorque = 0f;
				}
			}
			else
			{
				axleInfo.leftWheel.brakeTorque = 0f;
				axleInfo.rightWheel.brakeTorque = 0f;
				if (axleInfo.bMotor)
				{
					// A grounded wheel gets the torque as is; an airborne wheel gets it with the
					// sign flipped against its rpm, e.g. rpm +300 and torque 450 gives -450.
					if (axleInfo.leftWheel.isGrounded)
						axleInfo.leftWheel.motorTorque = accelMotorTorque;
					else
					{
						float wheelRotationDirection = Mathf.Sign(axleInfo.leftWheel.rpm);
						axleInfo.leftWheel.motorTorque = -wheelRotationDirection * accelMotorTorque;
					}

					if (axleInfo.rightWheel.isGrounded)
						axleInfo.rightWheel.motorTorque = accelMotorTorque;
					else
					{
						float wheelRotationDirection = Mathf.Sign(axleInfo.rightWheel.rpm);
						axleInfo.rightWheel.motorTorque = -wheelRotationDirection * accelMotorTorque;
					}
				}
			}
			
			// WheelFrictionCurve is a struct, so each curve is copied, edited and assigned back
			// for the change to take effect.
			WheelFrictionCurve sidewayFrictionCurve = axleInfo.leftWheel.sidewaysFriction;
			WheelFrictionCurve forwardFrictionCurve = axleInfo.leftWheel.forwardFriction;
			sidewayFrictionCurve.stiffness = wheelStiffnessTarget;
			sidewayFrictionCurve.asymptoteValue = sidewayAsymptoteValue;
			forwardFrictionCurve.stiffness = wheelStiffnessTarget;
			forwardFrictionCurve.asymptoteValue = forwardAsymptoteValue;
			axleInfo.leftWheel.sidewaysFriction = sidewayFrictionCurve;
			axleInfo.leftWheel.forwardFriction = forwardFrictionCurve;
			
			sidewayFrictionCurve = axleInfo.rightWheel.sidewaysFriction;
			forwardFrictionCurve = axleInfo.rightWheel.forwardFriction;
			sidewayFrictionCurve.stiffness = wheelStiffnessTarget;
			sidewayFrictionCurve.asymptoteValue = sidewayAsymptoteValue;
			forwardFrictionCurve.stiffness = wheelStiffnessTarget;
			forwardFrictionCurve.asymptoteValue = forwardAsymptoteValue;
			axleInfo.rightWheel.sidewaysFriction = sidewayFrictionCurve;
			axleInfo.rightWheel.forwardFriction = forwardFrictionCurve;
		}

		// Lights, reverse beeping and a dirty update only happen when a flag changes while the
		// engine is on, so the cached flags keep their old values while the engine is off.
		bool bUpdateBrakeLight = currentVehicleUpdate.bBrakeLight != bBrakeLight && playerVehicleRoad.IsEngineOn();
		bool bUpdateReverseLight = currentVehicleUpdate.bReverse != bReverse && playerVehicleRoad.IsEngineOn();

		if (bUpdateBrakeLight || bUpdateReverseLight)
		{
			if (playerVehicleRoadLight)
			{
				playerVehicleRoadLight.SetBrakeLights(bBrakeLight, true);
				playerVehicleRoadLight.SetReverseLights(bReverse);
			}

			if (playerVehicleSound)
			{
				playerVehicleSound.SetReverseBeeping(bReverse);
			}

			currentVehicleUpdate.bBrakeLight = bBrakeLight;
			currentVehicleUpdate.bReverse = bReverse;

			bVehicleUpdateDirty = true;
		}

		StickToTheGround();

		onUpdateWheels?.Invoke(acceleration, steeringRaw, bHandBrake);
	}

	/// <summary>
	/// Only motor axles are changed: their torque is zeroed and they are braked if auto brakes are
	/// on, otherwise released. Boost visuals and smoke are turned off.
	/// </summary>
	void OnNoDriver()
	{
		currentVehicleUpdate.bBoosting = false;
		UpdateBoostVisual();

		foreach (AxleInfo axleInfo in axleInfos)
		{
			if (axleInfo.bMotor)
			{
				axleInfo.leftWheel.motorTorque = 0;
				axleInfo.rightWheel.motorTorque = 0;
				if (bAutoBreaks)
				{
					axleInfo.leftWheel.brakeTorque = brakeTorque;
					axleInfo.rightWheel.brakeTorque = brakeTorque;
				}
				else
				{
					axleInfo.leftWheel.brakeTorque = 0f;
					axleInfo.rightWheel.brakeTorque = 0f;
				}
			}
		}

		DisableAccelerationSmoke();
	}
	
	#region Wheel Updating

	// Used every render frame for updating the vehicle visuals
	private void UpdateWheelVisuals(bool bForceCalculate = true, bool bCalculateDisplacements = true)
	{
		if (bIsDestroyed)
			return;

		// Specifically used by the host to get ground displacement for all clients. 
		if ((networkObject != null && networkObject.IsServer()) || bForceCalculate)
		{
			// Use ground contacts for Displacements Traces (Way more performant)

			bool bGroundedAny = false;
			int currentWheelPositionIndex = 0;

			float speed = GetCurrentSpeed();
			// Skids count only at 30 mph or more in either direction, or whenever the handbrake is
			// on.
			bool bSkidSpeed = Mathf.Abs(speed) >= SkidMinSpeed || currentVehicleUpdate.bHandBrake;

			bool bDesertSurface = false;
			WobblySurface groundSurface = WobblySurface.General;

			// Visual spin in degrees this frame, e.g. 40 mph at 0.016 seconds gives 9.6; the steer
			// lerp fraction is 10 × deltaTime, about 0.16.
			float effectiveSpeed = speed * 15f * Time.deltaTime;
			float effectiveTorque = Time.deltaTime * HillStartForce;

			touchingDisplacements.Clear();
			// Displacements are checked every call while any mesh was touched last time, otherwise
			// at most every 0.1 seconds, and never when bCalculateDisplacements is false.
			bool bExitCheck = previousDisplacements.Count > 0 || (Time.time - lastMeshGroundDisplacementCheck >= NetVehicleUpdate);
			bExitCheck &= bCalculateDisplacements;
			if (bExitCheck)
				lastMeshGroundDisplacementCheck = Time.time;

			for (int i = 0; i < axleInfos.Count; i++)
			{
				AxleInfo axleInfo = axleInfos[i];

				// An axle is processed only if its left wheel is enabled, and the per-wheel index
				// advances only for such axles.
				if (axleInfo.leftWheel.enabled)
				{
					// Handle Wheel Position & Rotations
					ApplyLocalPositionToVisuals(axleInfo.leftWheel, ref axleInfo.leftWheelRot,
						ref axleInfo.leftWheelSteer, out var leftVisualTransform, effectiveSpeed,
						effectiveTorque);
					ApplyLocalPositionToVisuals(axleInfo.rightWheel, ref axleInfo.rightWheelRot,
						ref axleInfo.rightWheelSteer, out var rightVisualTransform, effectiveSpeed,
						effectiveTorque);

					// Left wheel hit info
					if (axleInfo.leftWheel.GetGroundHit(out WheelHit hit))
					{
						if (bExitCheck && CheckWheelMeshGroundDisplacement(hit, out MeshGroundDisplacement value))
							touchingDisplacements.Add(value);
						// The handbrake marks a grounded wheel as skidding regardless of speed or
						// slip.
						currentVehicleUpdate.wheelSkidding[currentWheelPositionIndex] =
							(bSkidSpeed && Mathf.Abs(hit.sidewaysSlip) >= SidewaysSlipSkid) ||
							currentVehicleUpdate.bHandBrake;
						bGroundedAny |= true;
					}
					else
					{
						currentVehicleUpdate.wheelSkidding[currentWheelPositionIndex] = false;
						bGroundedAny |= false;
					}

					// Right wheel hit info
					if (axleInfo.rightWheel.GetGroundHit(out hit))
					{
						if (bExitCheck && CheckWheelMeshGroundDisplacement(hit, out MeshGroundDisplacement value))
							touchingDisplacements.Add(value);
						currentVehicleUpdate.wheelSkidding[currentWheelPositionIndex + 1] =
							bSkidSpeed && Mathf.Abs(hit.sidewaysSlip) >= SidewaysSlipSkid ||
							currentVehicleUpdate.bHandBrake;
						bGroundedAny |= true;
					}
					else
					{
						currentVehicleUpdate.wheelSkidding[currentWheelPositionIndex + 1] = false;
						bGroundedAny |= false;
					}
					
					currentVehicleUpdate.wheelPositions[currentWheelPositionIndex] = leftVisualTransform.localPosition;
					currentVehicleUpdate.wheelPositions[currentWheelPositionIndex + 1] =
						rightVisualTransform.localPosition;

					currentWheelPositionIndex += 2;
				}
			}

			// Walks backwards because entries are removed. Meshes no longer touched get an
			// exit and are removed here, so the next loop sends an enter only for new ones.
			for (int j = previousDisplacements.Count - 1; j >= 0; j--)
			{
				MeshGroundDisplacement displacement = previousDisplacements[j];
				if (displacement == null)
					continue;
				if (!touchingDisplacements.Contains(displacement))
				{
					displacement.CollisionExitHit(gameObject);
					previousDisplacements.RemoveAt(j);
				}
				else
				{
					// The first still-touched mesh found sets the reported surface, and any
					// touched mesh turns on the thick-surface sound.
					if (groundSurface == WobblySurface.General)
					{
						groundSurface = displacement.GetWobblySurface();
						bDesertSurface = true;
					}
				}
			}

			for (int j = 0; j < touchingDisplacements.Count; j++)
			{
				if (previousDisplacements.Contains(touchingDisplacements[j]))
					continue;
				touchingDisplacements[j].CollisionEnterHit(gameObject);
				if (groundSurface == WobblySurface.General)
				{
					groundSurface = touchingDisplacements[j].GetWobblySurface();
					bDesertSurface = true;
				}
			}

			// The shared lists gather the contacts of every enabled axle, and all of them
			// carry to the next call.
			previousDisplacements.Clear();
			previousDisplacements.AddRange(touchingDisplacements);

			if (playerVehicleSound != null)
				playerVehicleSound.SetDrivingThroughThickSurface(bDesertSurface, groundSurface);

			currentVehicleUpdate.bIsGrounded = bGroundedAny;
		}
		// Use replicated info
		else if (bRecievedVehicleUpdate)
		{
			// Nice effective speed
			float speed = Time.deltaTime * 50f;
			int currentWheelPositionIndex = 0;
			float currentSteerAngle = GetCurrentSteerAngle();

			// Rebuilds mph from the replicated fraction and applies the same 15 × deltaTime spin
			// factor as the server path.
			localWheelSpin += (currentVehicleUpdate.currentSpeedInput * topSpeedMph) * 15f * Time.deltaTime;

			Quaternion local = Quaternion.AngleAxis(localWheelSpin * localWheelForward, Vector3.right);

			foreach (AxleInfo axleInfo in axleInfos)
			{
				Transform leftVisualTransform = axleInfo.leftWheel.transform.GetChild(0);
				Transform rightVisualTransform = axleInfo.rightWheel.transform.GetChild(0);

				leftVisualTransform.localPosition = Vector3.Lerp(leftVisualTransform.localPosition,
					currentVehicleUpdate.wheelPositions[currentWheelPositionIndex++], speed);
				rightVisualTransform.localPosition =
					Vector3.Lerp(rightVisualTransform.localPosition,
						currentVehicleUpdate.wheelPositions[currentWheelPositionIndex++], speed);

				Quaternion local2 = Quaternion.identity;
				
				if (axleInfo.bSteering)
				{
					float smartSteeringAngle = currentSteerAngle;
					if (axleInfo.bInvertSteering)
						smartSteeringAngle *= -1f;
					
					local2 = Quaternion.AngleAxis(smartSteeringAngle, Vector3.up) * local;
				}
				else
				{
					local2 = local;
				}

				local2 = visualWheelOffset * local2;
				
				leftVisualTransform.localRotation = local2;
				rightVisualTransform.localRotation = local2;
			}
		}

	}
	
	/// <summary>
	/// Calls Impact at the contact point on every successful check, so each touching wheel reports
	/// an impact each time displacements are checked.
	/// </summary>
	private bool CheckWheelMeshGroundDisplacement(WheelHit hit, out MeshGroundDisplacement displacement)
	{
		displacement = hit.collider.GetComponent<MeshGroundDisplacement>();
		if (displacement != null)
		{
			displacement.Impact(hit.point, MeshGroundImpactorType.Wheel, 1);
			return true;
		}

		return false;
	}
	
	/// <summary>
	/// Places the visual at the collider's world pose position; its rotation is built from a
	/// smoothed steer angle and an accumulated spin, then combined with the authored offset.
	/// </summary>
	private void ApplyLocalPositionToVisuals(WheelCollider collider, ref float wheelRot,
		ref float wheelSteer, out Transform visualTransform, float vehicleVisualSpeed, float vehicleSteerVisualSpeed)
	{
		visualTransform = collider.transform.GetChild(0);

		Vector3 position;
		Quaternion quat = Quaternion.identity;

		collider.GetWorldPose(out position, out var quaternion);

		// Eases the visual steer toward the collider's angle by the given fraction each frame,
		// taking the short way around.
		wheelSteer = Mathf.LerpAngle(wheelSteer, collider.steerAngle, vehicleSteerVisualSpeed);
		wheelRot += vehicleVisualSpeed;

		quat *= Quaternion.AngleAxis(wheelSteer, Vector3.up);
		quat *= Quaternion.AngleAxis(wheelRot, Vector3.right);

		visualTransform.position = position;
		visualTransform.localRotation = quat * visualWheelOffset;
	}
	
	#endregion

	#region Vehicle Sounds

	/// <summary>
	/// The first system's emission state stands for all of them: if it is already on, nothing
	/// changes. Systems not playing are started, and null entries are skipped.
	/// </summary>
	private void EnableAccelerationSmoke()
	{
		if (networkObject == null)
			return;
		if (ps_accelerationSmokes != null && ps_accelerationSmokes.Length > 0 &&
		    !ps_accelerationSmokes[0].emission.enabled)
		{
			for (int i = 0; i < ps_accelerationSmokes.Length; i++)
			{
				ParticleSystem particles = ps_accelerationSmokes[i];
				if (particles)
				{
					if (!particles.isPlaying)
						particles.Play();
					var particlesEmission = particles.emission;
					particlesEmission.enabled = true;
				}
			}
		}
	}

	/// <summary>
	/// Mirrors EnableAccelerationSmoke: acts only when the first system is emitting, and turns
	/// emission off without stopping playback.
	/// </summary>
	private void DisableAccelerationSmoke()
	{
		if (networkObject == null)
			return;
		if (ps_accelerationSmokes != null && ps_accelerationSmokes.Length > 0 &&
		    ps_accelerationSmokes[0].emission.enabled)
		{
			for (int i = 0; i < ps_accelerationSmokes.Length; i++)
			{
				ParticleSystem particles = ps_accelerationSmokes[i];
				if (particles)
				{
					var particlesEmission = particles.emission;
					particlesEmission.enabled = false;
				}
			}
		}
	}

	#endregion

	#region Collision

	public void AddCollisionEnterCallback(OnVehicleCollisionEnter callback)
	{
		onCollisionEnter += callback;
	}

	public void RemoveCollisionEnterCallback(OnVehicleCollisionEnter callback)
	{
		onCollisionEnter -= callback;
	}

	void OnEngineOn()
	{
	}

	/// <summary>
	/// Skid trails are cleaned up a frame later on the NetworkCoroutine object, which keeps the
	/// coroutine running if this component is disabled; that is why the coroutine checks that this
	/// still exists.
	/// </summary>
	void OnEngineOff()
	{
		DisableAccelerationSmoke();

		// We do this because now the vehicle force are being reset to zero on explicit
		// client by our physics detection code. Makes for extremely smooth experience
		if (NetworkCoroutine.Instance)
			NetworkCoroutine.Instance.StartCoroutine(_OnEngineOffDelayCleanup());
	}

	IEnumerator _OnEngineOffDelayCleanup()
	{
		// Delay a frame for Rigidbody to reset
		yield return null;

		// Cleanup skid trails
		if (this && this.gameObject)
			DisposeSkidTrails();

		yield break;
	}

	protected override void OnCollisionEnter(Collision collision)
	{
		base.OnCollisionEnter(collision);

		if (networkObject == null)
			return;

		// Runs wherever a network object exists; crashes pass through the static check below with
		// the shared layer mask.
		if(HasCrashed(collision, transform, CrashMask, out ContactPoint point, out float speed))
			OnServerCrash(collision, point, speed);
	}

	/// <summary>
	/// Returns true if a vehicle has collided into something
	/// </summary>
	/// <param name="collision"></param>
	/// <returns>Returns true if crashed, false otherwise</returns>
	public static bool HasCrashed(Collision collision, Transform myTransform, int crashMask, out ContactPoint point, out float speed)
	{
		point = new ContactPoint();
		speed = 0f;
			
		// Only layers in the crash mask count
		if ((crashMask & (1 << collision.gameObject.layer)) == 0)
			return false;

		if (collision.contactCount > 0 && !collision.collider.transform.IsChildOf(myTransform))
		{
			// Dynamic objects don't count as a crash
			if (collision.collider.GetComponentElseParent<DynamicObject>())
				return false;

			speed = collision.relativeVelocity.magnitude;
			if (speed >= 1f)
			{
				Vector3 normalized = collision.relativeVelocity.normalized;
				point = collision.GetContact(0);

				if (Vector3.Dot(normalized, point.normal) >= 0.5f)
					return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Occurs when the vehicle crashes with something
	/// </summary>
	/// <param name="collision"></param>
	void OnServerCrash(Collision collision, ContactPoint point, float speed)
	{
		if (!collision.collider.gameObject.activeInHierarchy)
			return;

		onServerCrashEvent?.Invoke(point, speed);

		if (Time.time - crashTime >= CrashInterval)
		{
			crashTime = Time.time;

			IDestructable destructable = collision.collider.GetComponentElseParent<IDestructable>();
			IVehicle iVehicle = collision.collider.GetComponentElseParent<IVehicle>();

			var bIsVehicle = iVehicle != null;
			var bPlayCrashParticle = destructable == null;
			var serializedCrashPoint = point.point;

			// For host
			OnCrash(bIsVehicle, bPlayCrashParticle, serializedCrashPoint, speed);

			// For Clients
			if (networkObject != null)
				networkObject.SendRPCUnreliable(RPC_CLIENT_CRASH, RPCRecievers.All, bIsVehicle, bPlayCrashParticle,
					serializedCrashPoint, speed);
		}
	}

	/// <summary>
	/// The particle plays only if the contact lies within 60 degrees of the forward or backward
	/// axis; a point straight to the side gives a dot of 0 and no particle. Rumble goes to local
	/// players in the vehicle, and the crash sound always plays when a sound component exists.
	/// </summary>
	void OnCrash(bool bIsVehicle, bool bPlayCrashParticle, Vector3 point, float speed)
	{
		// Check if the vehicle is actually roughly straight / facing the object
		// We use normalized so the length of the vector doesn't matter
		bool bFacingCrash = Mathf.Abs(Vector3.Dot((point - transform.position).normalized, transform.forward)) >= 0.5f;

		// Particle Effect, Sound Effect
		// We must create a particle effect if we crash, and we detect that the vehicle is actually facing the crash
		if (bPlayCrashParticle && bFacingCrash)
		{
			// Vehicle
			if (bIsVehicle)
			{
				if (crashVehicleParticlePrefab)
					ParticleManager.Instance.PopPlayPush(crashVehicleParticlePrefab, point, this.transform.rotation);
			}
			// Static
			else
			{
				if (crashStaticParticlePrefab)
					ParticleManager.Instance.PopPlayPush(crashStaticParticlePrefab, point, this.transform.rotation);
			}
		}

		if (playerVehicle && crashRumble)
		{
			foreach (PlayerControllerMessage playerControllerMessage in playerVehicle.GetActionEnterExitInteract()
				         .GetVehicleInfo().GetControllersInVehicle())
			{
				PlayerController controller = (PlayerController)playerControllerMessage;
				if (controller && controller.IsLocal())
					crashRumble.PlayOneShot(controller);
			}
		}

		// Sound
		if (playerVehicleSound)
		{
			playerVehicleSound.Crash(speed);
		}
	}

	#endregion
	
	/// <summary>
	/// Acts only for a local controller that has an input hint component; the hint is keyed by this
	/// vehicle and "VehicleBoost".
	/// </summary>
	void SetBoostInputHintVisible(PlayerController playerController, bool bVisible)
	{
		// Remove Boost Input Hint
		if (playerController && playerController.IsLocal())
		{
			PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();
			if (playerControllerInputHint)
			{
				if (bVisible)
					playerControllerInputHint.AddHint(this, "VehicleBoost", VehicleBoostText, onAction: null);
				else
					playerControllerInputHint.RemoveHint(this, "VehicleBoost");
			}
		}
	}

	/// <summary>
	/// Shared by all instances and set in NetworkStart by any vehicle that allows boost.
	/// </summary>
	private static string VehicleBoostText;

	#region Helpers

	// Get The smooth steering angle instead, which will basically be the client accounted wheels and buttery smooth!
	public float GetCurrentSteerAngle()
	{
		// Uses the replicated raw steer, so clients and server agree; for example 0.5 × 30 gives
		// 15 degrees, without the speed scaling applied to the colliders.
		return currentVehicleUpdate.currentSteer * maxAngle;
	}

	public void SetOverrideSmoothWheels(bool bSmoothWheelsOverride)
	{
		this.bSmoothWheelsOverride = bSmoothWheelsOverride;
	}

	public PlayerVehicleRoad GetPlayerVehicleRoad()
	{
		return playerVehicleRoad;
	}

	public void SetDamageSpeedMul(float damageSpeedMul)
	{
		this.damageSpeedMul = damageSpeedMul;
	}

	public bool IsReversing()
	{
		// Based on the last input's throttle sign, not on the vehicle's actual velocity.
		return previousInput.acceleration < 0f;
	}

	public void SetTopSpeedMPH(float topSpeedMph)
	{
		// With a default of 100, asking for 150 gives 100 and asking for -5 gives 0.
		this.topSpeedMph = Mathf.Clamp(topSpeedMph, 0f, defaultTopSpeedMph);
	}

	public void SetTopSpeedMPHDefault()
	{
		SetTopSpeedMPH(defaultTopSpeedMph);
	}

	public List<AxleInfo> GetAxleInfos()
	{
		return axleInfos;
	}

	public void SetFixedUpdate(bool bEnabled)
	{
		bFixedUpdate = bEnabled;
	}

	/// <summary>
	/// Signed mph. The server converts the forward velocity component from meters per second, e.g.
	/// 10 m/s gives about 22.4 mph; clients rebuild it from the replicated fraction; without a
	/// network object it is 0.
	/// </summary>
	public float GetCurrentSpeed()
	{
		if (networkObject == null)
			return 0f;
		// Get speed calculation from listen server, or dedicated
		if (networkObject.IsServer())
			return transform.InverseTransformDirection(rigidbody.velocity).z * 2.2369363f;
		// Get speed calculation from client
		return currentVehicleUpdate.currentSpeedInput * topSpeedMph;
	}

	public VehicleUpdate GetVehicleUpdate()
	{
		return currentVehicleUpdate;
	}

	/// <summary>
	/// Restores fixed-update simulation and the inspector top speed.
	/// </summary>
	public void Reset()
	{
		SetFixedUpdate(true);
		topSpeedMph = defaultTopSpeedMph;
	}
	
	#endregion
	
	#region Client RPCS

	/// <summary>
	/// Reads the fields in the order OnServerCrash writes them: vehicle flag, particle flag, point,
	/// speed.
	/// </summary>
	void ClientCrash(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
	{
		// Server ignores it's own lol
		if (networkObject.IsServer())
			return;

		var isVehicle = reader.ReadBoolean();
		var bPlayCrashParticle = reader.ReadBoolean();
		var point = reader.ReadVector3();
		var speed = reader.ReadSingle();

		OnCrash(isVehicle, bPlayCrashParticle, point, speed);
	}

	/// <summary>
	/// Drops any update that arrives while a deserialization is still running, so updates can be
	/// skipped but never overlap. The receipt time is recorded before the data is applied.
	/// </summary>
	void ClientRoadVehicleUpdate(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
	{
		// Only update thread when not updating so we make sure the current serialization is done before beginning a new one
		if (!bVehicleUpdateThreadReady)
			return;

		ArraySegment<byte> deserializeData = reader.ReadBytesAndSize();
		bRecievedVehicleUpdate = true;
		timeSinceVehicleUpdateRecieved = Time.time;

		bVehicleUpdateThreadReady = false;
		SerializerDeserializerExtensions.DeserializeThread(deserializeData, currentVehicleUpdate, deserializeVehicleUpdateCallback, true);
	}

	/// <summary>
	/// Reopens the gate, then applies the replicated flags: smoke needs acceleration and a running
	/// engine, and lights and beeping are only on while the engine is on.
	/// </summary>
	private void OnDeserializedVehicleUpdate(IHawkMessage data)
	{
		bVehicleUpdateThreadReady = true;

		// Apply current state to audio
		if (currentVehicleUpdate.bAccelerate && playerVehicleRoad.IsEngineOn())
		{
			EnableAccelerationSmoke();
		}
		else
		{
			DisableAccelerationSmoke();
		}

		if (playerVehicleRoadLight)
		{
			playerVehicleRoadLight.SetBrakeLights(currentVehicleUpdate.bBrakeLight, playerVehicleRoad.IsEngineOn());
			playerVehicleRoadLight.SetReverseLights(currentVehicleUpdate.bReverse && playerVehicleRoad.IsEngineOn());
		}

		if (playerVehicleSound)
		{
			playerVehicleSound.SetCurrentSpeedMPH(GetCurrentSpeed(), currentVehicleUpdate.bAccelerate);
			playerVehicleSound.SetReverseBeeping(currentVehicleUpdate.bReverse && playerVehicleRoad.IsEngineOn());
		}
	}

	#endregion
}
