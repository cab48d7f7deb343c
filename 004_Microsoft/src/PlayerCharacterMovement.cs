/*
 * Drives a physics ragdoll player character on the server. Each fixed step it measures hip
 * velocity, probes for ground and slope under the feet, turns buffered input into hip velocity,
 * jumps and button actions, feeds the animation controller, carries the body along with moving
 * platforms and handles drowning. DetectGround and CheckJump write shared state (bIsGrounded,
 * surfaceNormal, surfaceSteepness, standingOnCollider, activePlatform) that SimulateMovement,
 * SimulateJump and SimulatePlatformPhysics read later in the same step, so the call order in
 * FixedUpdate matters. Clients run only rotation and their own velocity estimate, and learn water
 * and no-clip state through server RPCs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

public class PlayerCharacterMovement : MonoBehaviour, IWaterInteract, IExplode, ModWobblyLife.IModExplode
{
	public delegate void OnCharacterSimulateInput(PlayerCharacterMovement movement, PlayerInput playerInput, bool bInputEnabled);
	public delegate void OnInWaterChangedDelegate(bool bInWater);
	public delegate void OnPostMovement(PlayerCharacterMovement movement, Rigidbody rigidbody);
	public delegate void OnJumpDelegate(PlayerCharacterMovement movement, Rigidbody rigidbody);
	/// <summary>
	/// Planar speeds at full input. GetMovement multiplies the input axes by them, and
	/// SimulateAnimation divides local velocity by them so that a full-speed run reads as about 1
	/// in the animator.
	/// </summary>
	public const float ForwardMovementSpeed = 8;
	public const float BackwardMovementSpeed = 7;
	public const float SideMovementSpeed = 5;
	public OnCharacterSimulateInput onSimulateInput;
	public OnInWaterChangedDelegate onInWaterChanged;
	public OnPostMovement onPostMovement;
	public OnJumpDelegate onJumpCallback;
	/// <summary>
	/// Cap on hip speed, applied in FixedUpdate after input and animation but before the platform
	/// carry.
	/// </summary>
	protected const float MaxVelocity = 50;
	protected const float JumpForce = 220;
	/// <summary>
	/// Radius of the feet overlap sphere in CheckJump. SimulateMovement also reuses it as a 0.2
	/// second camera grace period.
	/// </summary>
	protected const float GroundRadiusCollider = .2f;
	/// <summary>
	/// Thresholds compared against the head-on contact speed in OnRagdollCollisionEnter, and
	/// against relative vertical speed for the landing sound.
	/// </summary>
	protected const float MinForceForKnockout = 20;
	protected const float MinForceForImpact = 6;
	protected const float MinForceForJumpLandImpact = 7.5f;
	/// <summary>
	/// SurfaceSlide scales the downhill push. Steepness is sin² of the slope angle, so
	/// SurfaceMaxSteepness 0.45 is about 42° and SurfaceSlideSteepness 0.3 is about 33°.
	/// </summary>
	protected const float SurfaceSlide = 30;
	protected const float SurfaceMaxSteepness = .45f;
	/// <summary>
	/// Used for several things: the squared input-speed cutoff, the animation velocity cutoff, the
	/// ray start height, the no-reground time after leaving the ground, and the drowning bob
	/// amplitude.
	/// </summary>
	protected const float MovementThreshhold = .1f;
	protected const float TimeAfterRagdollJump = 1;
	protected const float SurfaceSlideSteepness = .3f;
	/// <summary>
	/// Seconds the head must stay at least 1 unit below a deep water anchor before the character is
	/// killed.
	/// </summary>
	protected const float DrowningTime = 3;
	protected const float FloatSpeed = 2;
	/// <summary>
	/// Minimum seconds between unforced DetectGround probes.
	/// </summary>
	protected const float DetectGroundCheck = .05f;
	/// <summary>
	/// RPC ids returned by RegisterRPC and later passed to SendRPC.
	/// </summary>
	private byte RPC_CLIENT_SET_ROTATION;
	private byte RPC_CLIENT_IS_IN_WATER;
	private byte RPC_CLIENT_IS_IN_WATER_MASK;
	private byte RPC_CLIENT_SET_NO_CLIP_ENABLED;
	protected Rigidbody hipRigidbody;
	private PlayerCharacter playerCharacter;
	private PlayerBody playerBody;
	private InputBufferMonoBehaviour<PlayerInput> playerInput;
	private PlayerCharacterAnimController playerCharacterAnimController;
	private PlayerCharacterSound playerCharacterSound;
	private RagdollController ragdollController;
	private RagdollHandJoint leftHandJoint;
	private RagdollHandJoint rightHandJoint;
	private RagdollPart head;
	private RagdollPart[] parts;
	/// <summary>
	/// Finite-difference hip velocity. The server updates it per fixed step and clients per
	/// rendered frame. GetVelocity exposes it.
	/// </summary>
	private Vector3 previousPosition;
	private Vector3 calculatedVelocity;
	protected HawkNetworkObject networkObject;
	protected float currentYRotationLerp;
	/// <summary>
	/// Target yaw and pitch. SetRotation writes them, and SimulateRotation pushes them to the
	/// animation controller every LateUpdate.
	/// </summary>
	protected float targetHipY;
	protected float targetChestX;
	/// <summary>
	/// detectGroundTime throttles probes. timeOffGround is stamped only by delayed ungrounding,
	/// such as jumps and knockouts, and drives the 0.1 s re-ground delay and the 2 s platform
	/// release.
	/// </summary>
	protected float detectGroundTime;
	protected float timeOffGround;
	protected Collider standingOnCollider;
	protected bool bIsGrounded;
	protected bool bCanJump;
	protected bool bPlayerMoved;
	protected Vector3 surfaceNormal;
	protected float surfaceSteepness;
	protected Vector3 surfaceSteepDirection;
	protected Platform activePlatform;
	protected PlayerInput lastInput;
	protected CharacterCustomize characterCustomize;
	/// <summary>
	/// Results of the feet overlap query. The NonAlloc query drops hits beyond the buffer's 500
	/// entries.
	/// </summary>
	private Collider[] groundCheckBuffer = new Collider[500];
	private LayerMask groundMask;
	private float speedMultiplier = 1;
	private float jumpMultiplier = 1;
	private Water water;
	private WaterMask waterMask;
	private bool bDrowning;
	private bool bInWater;
	private bool bInWaterMask;
	private float timeDrowning;
	private float timeSinceSetRotation;
	private float timeSinceEnabled;
	private float timeSincePlatformChange;
	private bool bNoClip;
	private Vector3 noClipVelocity;
	private RagdollUpperLeg[] upperLegs;
	private LayerMask slopeMask;
	private LayerMask noneSlopedMask;
	private Rigidbody fakeDeathBody;
	private Rigidbody noClipRigidbody;
	/// <summary>
	/// While either list holds any handle, animation or planar movement is stopped. List.Remove
	/// removes one occurrence, so a handle added twice must be removed twice.
	/// </summary>
	private List<object> lockMovementAnimationHandles = new List<object>();
	private List<object> lockMovementHandles = new List<object>();

	/// <summary>
	/// Caches sibling and child components and subscribes to network start, RPC registration, input
	/// and ragdoll knockout events.
	/// </summary>
	private void Awake()
	{
		playerCharacter = GetComponent<PlayerCharacter>();
		playerCharacter.networkStart.AddCallback(NetworkStart);
		playerCharacter.registerRPCs.AddCallback(RegisterRPCs);
		playerInput = GetComponent<InputBufferMonoBehaviour<PlayerInput>>();
		playerInput.onInputDisabled += OnInputDisabled;
		ragdollController = GetComponent<RagdollController>();
		characterCustomize = GetComponent<CharacterCustomize>();
		upperLegs = GetComponentsInChildren<RagdollUpperLeg>();

		if (ragdollController)
		{
			ragdollController.onServerKnockout += OnKnockout;
			ragdollController.onServerWakeup += OnWakeup;
		}

		playerBody = GetComponentInChildren<PlayerBody>();
		if (playerBody)
		{
			leftHandJoint = playerBody.GetLeftHand();
			rightHandJoint = playerBody.GetRightHand();
			hipRigidbody = playerBody.GetRigidbody();
		}
		if (hipRigidbody)
		{
			// Seeds the target yaw from the current hip so the first rotation update does not
			// swing the body.
			targetHipY = hipRigidbody.transform.rotation.eulerAngles.y;
			targetChestX = 0;
		}

		// groundMask covers every layer except Audio and TransparentFX. slopeMask also excludes
		// Ragdoll so the ray cannot hit the character's own limbs. Hits on noneSlopedMask layers
		// are treated as flat.
		groundMask = ~LayerMask.GetMask("Audio", "TransparentFX");
		slopeMask = ~LayerMask.GetMask("Ragdoll", "TransparentFX", "Audio");
		noneSlopedMask = LayerMask.GetMask("OnlyRagdoll", "DynamicObject");
		parts = GetComponentsInChildren<RagdollPart>();
	}

	private void RegisterRPCs(HawkNetworkObject networkObject)
	{
		RPC_CLIENT_SET_ROTATION = networkObject.RegisterRPC(ClientSetRotation, RPCValidateMask.Server);
		RPC_CLIENT_IS_IN_WATER = networkObject.RegisterRPC(ClientIsInWater, RPCValidateMask.Server);
		RPC_CLIENT_IS_IN_WATER_MASK = networkObject.RegisterRPC(ClientIsInWaterMask, RPCValidateMask.Server);
		RPC_CLIENT_SET_NO_CLIP_ENABLED = networkObject.RegisterRPC(ClientSetNoClipEnabled, RPCValidateMask.Server);
	}

	private void Start()
	{
		if (playerCharacter)
		{
			playerCharacterSound = playerCharacter.GetPlayerCharacterSound();
			if (leftHandJoint && rightHandJoint && playerCharacterSound)
			{
				leftHandJoint.onGrabbed += (x) =>
				{
					playerCharacterSound.PlayEvent(PlayerCharacterSound.PlayerSoundEvent.LGrab, true, true);
				};
				rightHandJoint.onGrabbed += (x) =>
				{
					playerCharacterSound.PlayEvent(PlayerCharacterSound.PlayerSoundEvent.RGrab, true, true);
				};
			}
			playerCharacterAnimController = playerCharacter.GetPlayerCharacterAnimController();
		}
		else
		{
			Debug.LogError(nameof(PlayerCharacterMovement) + ": Doesn't have a " + nameof(PlayerCharacter) + " component");
		}
		// Reapplies the current hip yaw as the target with no chest pitch.
		SetRotation(hipRigidbody.rotation.eulerAngles.y, 0);
		if (playerBody)
		{
			head = playerBody.GetHead();
		}
	}

	private void NetworkStart(HawkNetworkObject networkObject)
	{
		// networkObject gates FixedUpdate and LateUpdate, so both do nothing until this runs.
		this.networkObject = playerCharacter.networkObject;
	}

	private void OnEnable()
	{
		// Refreshes ground and platform state on enable. timeSinceEnabled then blocks jumping for
		// 0.5 s.
		CheckJump();
		timeSinceEnabled = Time.time;
	}

	/// <summary>
	/// The fake death body and the no-clip proxy are separate root objects, so they are destroyed
	/// explicitly. Clearing the platform unregisters this component from it.
	/// </summary>
	private void OnDestroy()
	{
		if (fakeDeathBody)
		{
			Destroy(fakeDeathBody.gameObject);
		}
		if (noClipRigidbody)
		{
			Destroy(noClipRigidbody.gameObject);
		}
		SetActivePlatform(null, true);
	}

	private void FixedUpdate()
	{
		if (networkObject == null)
		{
			return;
		}
		// Reset each step. SimulateMovement and SimulateJump set it, and SimulatePlatformPhysics
		// reads it later in the same step.
		bPlayerMoved = false;
		if (networkObject.IsServer())
		{
			// Ground detection must run before input so movement and jumping see this step's slope
			// and ground.
			CalculateVelocityServer();
			DetectGround();
			if (playerInput)
			{
				SimulateInput(playerInput.GetLatestInput(), playerInput.IsControlsEnabled());
			}
			SimulateAnimation();
			// ClampMagnitude keeps direction; for example (60, 0, 80) with magnitude 100 becomes
			// (30, 0, 40).
			hipRigidbody.velocity = Vector3.ClampMagnitude(hipRigidbody.velocity, MaxVelocity);
			SimulatePlatformPhysics();
			SimulateWater();
		}
	}

	private void OnInputDisabled()
	{

	}

	private void LateUpdate()
	{
		if (networkObject == null)
		{
			return;
		}
		SimulateRotation();
		if (!networkObject.IsServer())
		{
			CalculateVelocityClient();
		}
	}

	private void CalculateVelocityServer()
	{
		Vector3 position = hipRigidbody.transform.position;
		// Divides by the fixed step because the server samples in FixedUpdate; the client version
		// divides by the frame time because it samples in LateUpdate.
		calculatedVelocity = (position - previousPosition) / Time.fixedDeltaTime;
		previousPosition = position;
	}

	private void CalculateVelocityClient()
	{
		Vector3 position = hipRigidbody.transform.position;
		calculatedVelocity = (position - previousPosition) / Time.deltaTime;
		previousPosition = position;
	}

	/// <summary>
	/// Finds what the feet touch within a 0.2 radius sphere, triggers included. Trigger colliders
	/// only offer a platform candidate. The first solid collider that is not part of this body, not
	/// held by a hand while the ragdoll is active, and not water becomes the ground.
	/// </summary>
	private void CheckJump()
	{
		int size = Physics.OverlapSphereNonAlloc(GetCenterFeetPosition(), GroundRadiusCollider, groundCheckBuffer, groundMask, QueryTriggerInteraction.Collide);
		Collider ground = null;
		Platform platform = null;
		for (int i = 0; i < size; i++)
		{
			Collider collider = groundCheckBuffer[i];
			if (collider.isTrigger)
			{
				if (!platform)
				{
					platform = collider.GetComponentInParent<Platform>();
				}
			}
			else
			{
				if (!ground)
				{
					bool bContinue = collider.transform.IsChildOf(hipRigidbody.transform) || hipRigidbody.transform == collider.transform;
					if (!bContinue)
					{
						if (leftHandJoint && leftHandJoint.GetGrabbingObject() && ragdollController.IsActiveRagdoll())
						{
							bContinue = leftHandJoint.IsGrabbingObject(collider.gameObject);
						}
						if (!bContinue)
						{
							if (rightHandJoint && rightHandJoint.GetGrabbingObject() && ragdollController.IsActiveRagdoll())
							{
								bContinue = rightHandJoint.IsGrabbingObject(collider.gameObject);
							}
							if (!bContinue)
							{
								bContinue = collider.GetComponentElseParent<Water>();
								if (!bContinue)
								{
									ground = collider;
								}
							}
						}
					}
				}
			}
		}
		SetStandingOnCollider(ground);
		// A platform owning the ground collider wins over a trigger candidate. Otherwise the first
		// overlap with a Platform parent is used.
		if (standingOnCollider)
		{
			Platform groundPlatform = standingOnCollider.GetComponentInParent<Platform>();
			if (groundPlatform)
			{
				platform = groundPlatform;
			}
			else
			{
				for (int i = 0; i < size; i++)
				{
					groundPlatform = groundCheckBuffer[i].GetComponentInParent<Platform>();
					if (groundPlatform)
					{
						platform = groundPlatform;
						break;
					}
				}
			}
		}
		// Passes false so that clearing the platform does not wipe the standing collider just set.
		SetActivePlatform(platform, false);
		// Jumping is allowed only when solid ground was found in the sphere.
		bCanJump = ground;
	}

	/// <summary>
	/// Unforced calls run at most once every 0.05 s. Forced calls from SimulateJump skip the
	/// throttle and leave its timestamp untouched.
	/// </summary>
	private void DetectGround(bool bForced = false)
	{
		if (!bForced)
		{
			if (Time.time - detectGroundTime <= DetectGroundCheck)
			{
				return;
			}
			detectGroundTime = Time.time;
		}
		// Right after a jump, while still rising, the ray would still hit the floor and re-ground
		// the body. Probes are skipped for 0.1 s after a delayed ungrounding.
		if (Time.time - timeOffGround < MovementThreshhold && hipRigidbody.velocity.y > 0)
		{
			return;
		}
		// The ray starts 0.1 above the feet and is 1.2 long, so it reaches 1.1 below the feet.
		if (Physics.Raycast(GetCenterFeetPosition() + Vector3.up * MovementThreshhold, Vector3.down, out RaycastHit hit, 1.2f, slopeMask, QueryTriggerInteraction.Ignore))
		{
			// Tests the hit layer's bit against the mask; those layers never count as sloped.
			if (((1 << hit.collider.gameObject.layer) & noneSlopedMask.value) != 0)
			{
				surfaceNormal = Vector3.up;
			}
			else
			{
				surfaceNormal = hit.normal;
			}
			SetIsGrounded(true);
		}
		else
		{
			if (bIsGrounded)
			{
				// Leaving the ground by walking off does not stamp timeOffGround, so the re-ground
				// delay and the platform timer are not restarted.
				SetIsGrounded(false, false);
			}
			surfaceNormal = Vector3.up;
		}
		// For a normal tilted by angle θ, forward runs along the slope contour with length sinθ.
		// surfaceSteepDirection points downhill with length sinθ, and surfaceSteepness becomes
		// sin²θ. Flat ground gives 0, 30° gives 0.25, and 45° gives 0.5, which counts as too
		// steep.
		Vector3 forward = Vector3.Cross(surfaceNormal, Vector3.up);
		surfaceSteepDirection = Vector3.Cross(surfaceNormal, forward);
		surfaceSteepness = Mathf.Abs(Vector3.Dot(surfaceSteepDirection, Vector3.up));
		// Snaps slopes under about 5.7° (sin² below 0.01) to flat.
		if (surfaceSteepness <= 0.01f)
		{
			surfaceSteepness = 0;
		}
		if (surfaceSteepness < SurfaceMaxSteepness)
		{
			playerCharacterAnimController.OrienateHipFromNormal(surfaceNormal);
		}
		CheckJump();
	}

	/// <summary>
	/// Runs only while in water that is not masked. Deep water with the head at least 1 unit under
	/// the anchor starts a drowning timer, and surfacing resets it. After 3 s the character is
	/// killed with force (anchor − hip) / 2 + 2; a hip 4 below the anchor gives 4.
	/// </summary>
	protected virtual void SimulateWater()
	{
		if (!IsInWater() || !head || !playerCharacter || !characterCustomize)
		{
			return;
		}
		WaterDataScriptableObject waterData = water.GetWaterDataScriptableObject();
		if (waterData.IsOverrideCharacterColor())
		{
			characterCustomize.SetCharacterColor(waterData.GetOverrideCharacterColor(), true, 5);
		}
		Transform waterAnchor = water.GetWaterAnchorTransform();
		if (!playerCharacter.IsDead())
		{
			float heightDif = waterAnchor.position.y - head.transform.position.y;
			if (water.IsDeep() && heightDif >= 1)
			{
				if (!bDrowning)
				{
					bDrowning = true;
					timeDrowning = Time.time;
				}
			}
			else
			{
				bDrowning = false;
			}
			if (bDrowning && Time.time - timeDrowning >= DrowningTime)
			{
				float force = (waterAnchor.position.y - hipRigidbody.transform.position.y) / 2;
				playerCharacter.Kill(force + 2);
				StartCoroutine(SimulateDrowning(waterAnchor));
			}
		}
	}

	/// <summary>
	/// Pins the hip to a kinematic helper and lifts it to the anchor height at 2 units per second,
	/// so 3 units below takes 1.5 s. It then bobs ±0.1 around the anchor height, advancing 5
	/// radians per second (a period of about 1.26 s), with no end condition. The helper is reused
	/// across calls, and each call adds another FixedJoint to it.
	/// </summary>
	private IEnumerator SimulateDrowning(Transform waterAnchor)
	{
		if (!hipRigidbody)
		{
			yield break;
		}
		WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
		float heightOffset = Mathf.Abs(waterAnchor.position.y - hipRigidbody.position.y);
		float timeToSurface = heightOffset / 2;
		float lerp = 0;
		float time = Time.fixedTime;
		if (fakeDeathBody == null)
		{
			GameObject fakeDeathObject = new GameObject("FakeDeathBody");
			fakeDeathObject.transform.position = hipRigidbody.position;
			fakeDeathBody = fakeDeathObject.AddComponent<Rigidbody>();
			fakeDeathBody.isKinematic = true;
		}
		fakeDeathBody.position = hipRigidbody.position;
		FixedJoint joint = fakeDeathBody.gameObject.AddComponent<FixedJoint>();
		joint.connectedBody = hipRigidbody;
		joint.breakForce = Mathf.Infinity;
		joint.breakTorque = Mathf.Infinity;
		Vector3 startPos = fakeDeathBody.position;
		Vector3 endPos = startPos;
		endPos.y = waterAnchor.position.y;
		while (lerp <= 1)
		{
			yield return fixedUpdate;
			lerp = (Time.fixedTime - time) / timeToSurface;
			Vector3 position = Vector3.Lerp(startPos, endPos, lerp);
			if (fakeDeathBody)
			{
				fakeDeathBody.MovePosition(position);
			}
		}
		time = 0;
		while (true)
		{
			yield return fixedUpdate;
			time += Time.fixedDeltaTime * 5;
			Vector3 position = endPos;
			position.y += Mathf.Sin(time) * MovementThreshhold;
			if (fakeDeathBody)
			{
				fakeDeathBody.MovePosition(position);
			}
		}
	}

	/// <summary>
	/// Movement runs only while the ragdoll controller reports an active ragdoll. Buttons need
	/// enabled input. The onSimulateInput callback fires every step either way.
	/// </summary>
	protected virtual void SimulateInput(PlayerInput input, bool bInputEnabled)
	{
		if (ragdollController && ragdollController.IsActiveRagdoll())
		{
			if (!bNoClip)
			{
				SimulateMovement(input, bInputEnabled);
			}
			else
			{
				SimulateMovementNoClip(input, bInputEnabled);
			}
			onPostMovement?.Invoke(this, hipRigidbody);
		}
		if (bInputEnabled)
		{
			SimulateButtons(input.bLeftArmGrab, input.bRightArmGrab, input.bRagdoll, input.bJump);
		}
		onSimulateInput?.Invoke(this, input, bInputEnabled);
	}

	/// <summary>
	/// Eases toward the input velocity by Time.fixedDeltaTime * 10 per step, so 0.2 of the gap at a
	/// 0.02 s step. Forward is pitched by xRotationAngle, so looking up flies up. Jump rises
	/// speedMultiplier units per second. Requires the proxy created in SetNoClipEnabled.
	/// </summary>
	protected virtual void SimulateMovementNoClip(PlayerInput input, bool bInputEnabled)
	{
		if (!bInputEnabled)
		{
			return;
		}
		Vector2 vel = GetMovement(input.horizontal, input.vertical) * speedMultiplier;
		Vector3 rot = Quaternion.AngleAxis(input.xRotationAngle, hipRigidbody.transform.right) * hipRigidbody.transform.forward * vel.y;
		rot += hipRigidbody.transform.right * vel.x;
		noClipVelocity = Vector3.Lerp(noClipVelocity, rot, Time.fixedDeltaTime * 10);
		Vector3 noClipPos = noClipRigidbody.position;
		noClipPos += noClipVelocity * Time.fixedDeltaTime;
		if (input.bJump)
		{
			noClipPos += Vector3.up * Time.fixedDeltaTime * speedMultiplier;
		}
		SetRotation(input.yRotationAngle, 0);
		noClipRigidbody.MovePosition(noClipPos);
	}

	/// <summary>
	/// When the animation controller forbids moving, a jump press only stops the emote.
	/// </summary>
	protected virtual void SimulateMovement(PlayerInput input, bool bInputEnabled)
	{
		if (!playerCharacterAnimController.IsAllowedToMove())
		{
			if (input.bJump)
			{
				playerCharacterAnimController.StopEmote();
			}
			return;
		}
		lastInput = input;
		Vector2 vel = GetMovement(input.horizontal, input.vertical) * speedMultiplier;
		// For 0.2 s after a scripted rotation, camera input that has bCameraInit set does not
		// override the new facing.
		bool inCameraGracePeriod = Time.time - timeSinceSetRotation < GroundRadiusCollider && input.bCameraInit;
		if (input.bGameplayCameraExists && !inCameraGracePeriod)
		{
			if (bInputEnabled)
			{	
				SetRotation(input.yRotationAngle, input.xRotationAngle);
			}
		}
		bool bTooSteep = surfaceSteepness >= SurfaceMaxSteepness;
		// Compares squared speed in units per second. Horizontal input 0.1 gives 0.5 units per
		// second, squared 0.25, which exceeds 0.1 and so counts as moving.
		bPlayerMoved = !(vel.sqrMagnitude <= MovementThreshhold);
		if (bPlayerMoved)
		{
			Vector3 velocity = Vector3.zero;
			// On a too-steep surface, planar input is dropped and a downhill push of steepDir ×
			// steepness × 30 is used instead. At 45° that is about 0.707³ × 30 ≈ 10.6.
			if (!bTooSteep)
			{
				velocity += hipRigidbody.transform.forward * vel.y;
				velocity += hipRigidbody.transform.right * vel.x;
			}
			if ((bIsGrounded && vel.magnitude <= 0) || (bTooSteep && surfaceSteepness >= SurfaceSlideSteepness))
			{
				velocity += surfaceSteepDirection * surfaceSteepness * SurfaceSlide;
			}
			// Keeps the physics vertical speed so gravity and jump impulses are not overwritten.
			velocity.y = hipRigidbody.velocity.y;
			hipRigidbody.velocity = velocity;
		}
		SimulateJump(input.bJump);
	}

	/// <summary>
	/// Only stores targets; SimulateRotation applies them in LateUpdate.
	/// </summary>
	public virtual void SetRotation(float hipRotation, float chestRotation)
	{
		targetHipY = hipRotation;
		targetChestX = chestRotation;
	}

	/// <summary>
	/// While airborne, the platform is released after 2 s since the last delayed ungrounding, or at
	/// once if the platform overrides prop speed. Otherwise horizontal velocity blends toward the
	/// platform's over 0.5 s from the last platform change, so after 0.25 s it is halfway. Vertical
	/// speed is kept.
	/// </summary>
	protected virtual void SimulatePlatformPhysics()
	{
		if (!ragdollController)
		{
			return;
		}
		bool bHasPlatform = activePlatform;
		if (!bIsGrounded)
		{
			if ((Time.time - timeOffGround >= 2) ||
				(bHasPlatform && activePlatform.IsPropsSpeedOverridden()))
			{
				SetActivePlatform(null, true);
				return;
			}
		}
		if (bHasPlatform && activePlatform.IsActive())
		{
			Vector3 platformVelocity = activePlatform.GetVelocity();
			platformVelocity.y = 0;
			float lerp = (Time.time - timeSincePlatformChange) / 0.5f;
			if (hipRigidbody)
			{
				if (bPlayerMoved && ragdollController.IsActiveRagdoll())
				{
					// A moving player has the platform velocity added on top of the input velocity
					// set this step.
					hipRigidbody.velocity += platformVelocity;
					return;
				}
				if (activePlatform.IsPropsSpeedOverridden())
				{
					// Override platforms blend every ragdoll part, not just the hip.
					foreach (RagdollPart part in parts)
					{
						Rigidbody rigidbody = part.GetRigidbody();
						Vector3 velocity = rigidbody.velocity;
						velocity.y = 0;
						platformVelocity.y = rigidbody.velocity.y;
						rigidbody.velocity = Vector3.Lerp(rigidbody.velocity, platformVelocity, lerp);
					}
				}
				else
				{
					Vector3 velocity = hipRigidbody.velocity;
					velocity.y = 0;
					platformVelocity.y = hipRigidbody.velocity.y;
					hipRigidbody.velocity = Vector3.Lerp(hipRigidbody.velocity, platformVelocity, lerp);
				}
			}
		}
	}

	protected virtual void SimulateAnimation()
	{
		if (!hipRigidbody)
		{
			return;
		}
		Vector3 velocity = hipRigidbody.velocity;
		if (activePlatform)
		{
			// Subtracts the platform's velocity so riding a moving platform is not animated as
			// running.
			velocity -= activePlatform.GetVelocity();
		}
		Vector3 localVelocity = hipRigidbody.transform.InverseTransformVector(velocity);
		float animVelocityX = 0;
		float animVelocityZ = 0;
		// Normalizes by the direction's speed: local z 4 gives 0.5, and −7 gives −1. Speeds under
		// 0.1 leave both values at 0.
		if (localVelocity.magnitude >= MovementThreshhold)
		{
			animVelocityX = localVelocity.x / SideMovementSpeed;
			animVelocityZ = localVelocity.z / (localVelocity.z > 0 ? ForwardMovementSpeed : BackwardMovementSpeed);
		}
		if (!IsGrounded())
		{
			// Airborne steps also clear the stored input axes so the animation blend stays at
			// zero.
			lastInput.horizontal = 0;
			lastInput.vertical = 0;
			animVelocityX = 0;
			animVelocityZ = 0;
		}
		if (playerCharacterAnimController)
		{
			if (ragdollController.IsActiveRagdoll() && lockMovementAnimationHandles.Count == 0)
			{
				// Adds raw input to the normalized velocity, so full input at full speed can reach
				// 2.
				playerCharacterAnimController.UpdateDefaultAnimation((animVelocityX + lastInput.horizontal), (animVelocityZ + lastInput.vertical), leftHandJoint, rightHandJoint);
			}
			else
			{
				playerCharacterAnimController.UpdateDefaultAnimation(0, 0, leftHandJoint, rightHandJoint);
			}
		}
	}

	/// <summary>
	/// Stops planar movement through GetMovement while any handle remains.
	/// </summary>
	public void AddStopMovement(object handle)
	{
		lockMovementHandles.Add(handle);
	}

	public void RemoveStopMovement(object handle)
	{
		lockMovementHandles.Remove(handle);
	}

	public void AddStopMovementAnimation(object handle)
	{
		lockMovementAnimationHandles.Add(handle);
	}

	public void RemoveStopMovementAnimation(object handle)
	{
		lockMovementAnimationHandles.Remove(handle);
	}

	/// <summary>
	/// Grab buttons map directly to hand pointing. Ragdoll takes precedence over jump. Jump wakes
	/// the ragdoll unless the standing collider's IPlayerCharacterAllowedToWakeup refuses.
	/// </summary>
	public virtual void SimulateButtons(bool bLeftArmGrab, bool bRightArmGrab, bool bRagdoll, bool bJump)
	{
		if (leftHandJoint && rightHandJoint)
		{
			leftHandJoint.SetPointing(bLeftArmGrab, false);
			rightHandJoint.SetPointing(bRightArmGrab, false);
		}
		if (ragdollController)
		{
			if (bRagdoll)
			{
				ragdollController.Ragdoll();
			}
			else if (bJump)
			{
				bool bAllowedToWakeup = true;
				if (standingOnCollider)
				{
					IPlayerCharacterAllowedToWakeup wakeup = standingOnCollider.GetComponentElseParent<IPlayerCharacterAllowedToWakeup>();
					if (wakeup != null && !wakeup.IsPlayerAllowedToWakeUp(playerCharacter, standingOnCollider))
					{
						bAllowedToWakeup = false;
					}
				}
				if (bAllowedToWakeup)
				{
					ragdollController.Wakeup(false);
				}
			}
		}
	}

	/// <summary>
	/// No jump within 1 s after wakeup while the ragdoll is active, or within 0.5 s of enabling.
	/// </summary>
	protected virtual void SimulateJump(bool bJump)
	{
		if (ragdollController != null && ragdollController.IsActiveRagdoll() && Time.time - ragdollController.GetTimeSinceWakeup() <= TimeAfterRagdollJump)
		{
			return;
		}
		if (Time.time - timeSinceEnabled < 0.5f)
		{
			return;
		}
		if (bJump)
		{
			// Refreshes stale ground state before deciding, using a forced probe that ignores the
			// 0.05 s throttle.
			if (!bCanJump)
			{
				CheckJump();
			}
			if (!bIsGrounded)
			{
				DetectGround(true);
			}
			if (bCanJump && bIsGrounded && standingOnCollider)
			{
				// Blocks jumping while sliding down a too-steep slope faster than 0.5 units per
				// second.
				if (hipRigidbody.velocity.y <= -0.5f && surfaceSteepness >= SurfaceMaxSteepness)
				{
					return;
				}
				IPlayerCharacterPreJump preJump = standingOnCollider.GetComponentElseParent<IPlayerCharacterPreJump>();
				if (preJump != null && !preJump.IsPlayerAllowedToJump(playerCharacter, standingOnCollider))
				{
					return;
				}
				// Zeroing the ragdoll's vertical speed first makes the impulse give the same jump
				// regardless of fall speed.
				playerBody.SetRagdollVelocityY(0);
				hipRigidbody.AddForce(Vector3.up * JumpForce * jumpMultiplier, ForceMode.Impulse);
				// The delayed ungrounding stamps timeOffGround, so DetectGround will not re-ground
				// the rising body for 0.1 s.
				SetIsGrounded(false);
				if (playerCharacterSound)
				{
					playerCharacterSound.PlayEvent(PlayerCharacterSound.PlayerSoundEvent.Jump, false, true);
				}
				bPlayerMoved = true;
				onJumpCallback?.Invoke(this, hipRigidbody);
			}
		}
	}

	/// <summary>
	/// Runs on server and clients. The no-clip proxy is yawed directly, and chest pitch is applied
	/// only while moving is allowed.
	/// </summary>
	private void SimulateRotation()
	{
		if (bNoClip && noClipRigidbody)
		{
			noClipRigidbody.rotation = Quaternion.Euler(0, targetHipY, 0);
		}
		playerCharacterAnimController.SetHipLookAngle(targetHipY);
		if (playerCharacterAnimController.IsAllowedToMove())
		{
			playerCharacterAnimController.SetChestLookAngle(targetChestX);
		}
	}

	/// <summary>
	/// Ungrounds with a timestamp and drops anything held.
	/// </summary>
	private void OnKnockout()
	{
		SetIsGrounded(false);
		if (leftHandJoint)
		{
			leftHandJoint.ForceUngrab();
		}
		if (rightHandJoint)
		{
			rightHandJoint.ForceUngrab();
		}
	}

	private void OnWakeup()
	{
	}

	protected virtual void OnInWaterChanged(bool bInWater)
	{
		onInWaterChanged?.Invoke(bInWater);
	}

	/// <summary>
	/// Only the server broadcasts the change. Every receiver, the server included, updates bInWater
	/// in ClientIsInWater. The splash is skipped inside a water mask.
	/// </summary>
	public void OnEnteredWater(Water water, Collider collider)
	{
		this.water = water;
		if (networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_IS_IN_WATER, true, RPCRecievers.All, true);
		}
		if (!waterMask)
		{
			water.PlaySplash(GetCenterFeetPosition(), hipRigidbody.velocity.magnitude, false);
		}
	}

	public void OnExitedWater(Water water, Collider collider)
	{
		this.water = null;
		if (networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_IS_IN_WATER, true, RPCRecievers.All, false);
		}
	}

	public void OnEnteredWaterMask(WaterMask waterMask, Collider collider)
	{
		this.waterMask = waterMask;
		if (networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_IS_IN_WATER_MASK, true, RPCRecievers.All, true);
		}
	}

	public void OnExitedWaterMask(WaterMask waterMask, Collider collider)
	{
		this.waterMask = null;
		if (networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_IS_IN_WATER_MASK, true, RPCRecievers.All, false);
		}
	}

	/// <summary>
	/// Server only. Contacts with other player characters are ignored.
	/// </summary>
	public void OnRagdollCollisionEnter(RagdollPart ragdollPart, Collision collision)
	{
		if (networkObject == null || !networkObject.IsServer() || !hipRigidbody)
		{
			return;
		}
		var playerCharacter = collision.transform.GetComponentInParent<PlayerCharacter>();
		if (playerCharacter)
		{
			return;
		}
		for (int i = 0; i < collision.contactCount; i++)
		{
			ContactPoint contact = collision.GetContact(i);
			Vector3 velocity = collision.relativeVelocity;
			Vector3 headOnDirection = velocity.normalized;
			// Keeps the head-on part of the impact: 10 units per second at 60° to the normal gives
			// 5, under the impact sound threshold of 6.
			float dot = Mathf.Abs(Vector3.Dot(contact.normal, headOnDirection));
			float magnitude = velocity.magnitude * dot;
			RagdollUpperLeg upperLeg = ragdollPart.GetComponentElseParent<RagdollUpperLeg>();
			if (!upperLeg)
			{
				if (magnitude >= MinForceForImpact && playerCharacterSound)
				{
					playerCharacterSound.PlayImpact(magnitude);
				}
			}
			else
			{
				// Parts under an upper leg but not the upper leg itself count as feet: they play
				// the landing sound on a relative vertical speed of 7.5 or more and refresh
				// CheckJump.
				if (!ragdollPart.GetComponent<RagdollUpperLeg>())
				{
					if (velocity.y >= MinForceForJumpLandImpact && playerCharacterSound)
					{
						playerCharacterSound.PlayEvent(PlayerCharacterSound.PlayerSoundEvent.Landed, false, true);
					}
					CheckJump();
				}
			}
			// A head-on speed of 20 or more knocks out the character, unless the object opts out
			// or either hand is holding it.
			if (magnitude >= MinForceForKnockout && leftHandJoint && rightHandJoint &&
				collision.gameObject.GetComponentElseParent<IPlayerCharacterNonKnockout>() == null)
			{
				if (!leftHandJoint.IsGrabbingObject(collision.gameObject) &&
					!rightHandJoint.IsGrabbingObject(collision.gameObject))
				{
					ragdollController.Knockout();
				}
			}
		}
	}

	private void ClientSetNoClipEnabled(HawkNetworking.HawkNetReader reader, HawkRPCInfo info)
	{
		// The server already set the flag in SetNoClipEnabled.
		if (networkObject.IsServer())
		{
			return;
		}
		bNoClip = reader.ReadBoolean();
	}

	private void ClientIsInWaterMask(HawkNetworking.HawkNetReader reader, HawkRPCInfo info)
	{
		bool bLastInWater = IsInWater();
		bInWaterMask = reader.ReadBoolean();
		bool bIsInWater = IsInWater();
		// Raises the change event only when the combined water-and-mask state flips.
		if (bLastInWater != bIsInWater)
		{
			OnInWaterChanged(bIsInWater);
		}
	}

	private void ClientIsInWater(HawkNetworking.HawkNetReader reader, HawkRPCInfo info)
	{
		bool bLastInWater = IsInWater();
		bInWater = reader.ReadBoolean();
		bool bIsInWater = IsInWater();
		if (bLastInWater != bIsInWater)
		{
			OnInWaterChanged(bIsInWater);
		}
	}

	/// <summary>
	/// Aligns the local camera's yaw with a rotation the server set.
	/// </summary>
	private void ClientSetRotation(HawkNetworking.HawkNetReader reader, HawkRPCInfo info)
	{
		Quaternion rot = reader.ReadQuaternion();
		CameraFocusPlayerCharacter camera = GetComponent<CameraFocusPlayerCharacter>();
		if (camera)
		{
			camera.SetRotationAxis(Vector3.up * rot.eulerAngles.y);
		}
	}

	private void SetIsGrounded(bool bIsGrounded, bool bDelayGroundedCheck = true)
	{
		// Same value is a no-op, so timeOffGround changes only on real transitions.
		if (bIsGrounded == this.bIsGrounded)
		{
			return;
		}
		if (bDelayGroundedCheck)
		{
			timeOffGround = Time.time;
		}
		this.bIsGrounded = bIsGrounded;
	}

	public void SetCollisionDetection(CollisionDetectionMode detectionMode)
	{
		if (parts != null)
		{
			foreach (RagdollPart part in parts)
			{
				if (part)
				{
					Rigidbody rigidbody = part.GetRigidbody();
					if (rigidbody)
					{
						rigidbody.collisionDetectionMode = detectionMode;
					}
				}
			}
		}
	}

	/// <summary>
	/// Server only. Disables collisions on every child rigidbody and pins the hip to a kinematic
	/// proxy created at the hip's pose, so moving the proxy drags the body. Disabling destroys the
	/// proxy. Other peers are told through an RPC.
	/// </summary>
	public void SetNoClipEnabled(bool bNoClip)
	{
		if (this.bNoClip == bNoClip)
		{
			return;
		}
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}
		noClipVelocity = Vector3.zero;
		this.bNoClip = bNoClip;
		foreach (Rigidbody rigidbody in GetComponentsInChildren<Rigidbody>())
		{
			rigidbody.detectCollisions = !bNoClip;
		}

		if (bNoClip)
		{
			if (!noClipRigidbody)
			{
				GameObject go = new GameObject("Character NoClip");
				noClipRigidbody = go.AddComponent<Rigidbody>();
				noClipRigidbody.isKinematic = true;
				noClipRigidbody.transform.position = noClipRigidbody.position = hipRigidbody.position;
				noClipRigidbody.transform.rotation = noClipRigidbody.rotation = hipRigidbody.rotation;
				FixedJoint joint = go.AddComponent<FixedJoint>();
				joint.connectedBody = hipRigidbody;
			}
		}
		else
		{
			if (noClipRigidbody)
			{
				Destroy(noClipRigidbody.gameObject);
				noClipRigidbody = null;
			}
		}
		networkObject.SendRPC(RPC_CLIENT_SET_NO_CLIP_ENABLED, RPCRecievers.Others, bNoClip);
	}

	public bool IsInWater()
	{
		// Inside water only when not also inside a water mask.
		return bInWater && !bInWaterMask;
	}

	public Vector3 GetVelocity()
	{
		return calculatedVelocity;
	}

	public bool IsVelocityApproximatelyZero()
	{
		// A squared speed of 0.01 is a speed of 0.1.
		return hipRigidbody.velocity.sqrMagnitude <= 0.01f;
	}

	public void SetSpeedMultiplier(float speedMultiplier)
	{
		this.speedMultiplier = speedMultiplier;
	}

	public void SetJumpMultiplier(float jumpMultiplier)
	{
		this.jumpMultiplier = jumpMultiplier;
	}

	public Vector3 GetCenterFeetPosition()
	{
		if (playerBody)
		{
			return playerBody.GetCenterFeetPosition();
		}
		// Returns zero without a body; OnDrawGizmos treats zero as meaning no body.
		return Vector3.zero;
	}

	/// <summary>
	/// Keeps the hip-to-feet offset so the feet land on position; a hip 1 above the feet ends 1
	/// above position. SyncTransforms lets physics queries see the move at once.
	/// </summary>
	public void SetPlayerPosition(Vector3 position)
	{
		if (playerBody)
		{
			playerBody.ForceLetGoEverything();
		}
		if (hipRigidbody)
		{
			Vector3 center = GetCenterFeetPosition();
			Vector3 dif = hipRigidbody.transform.position - center;
			hipRigidbody.transform.position = position + dif;
			hipRigidbody.position = position + dif;
			SetActivePlatform(null, true);
		}
		Physics.SyncTransforms();
	}

	public void SetPlayerRotation(Quaternion rotation)
	{
		if (playerBody)
		{
			playerBody.ForceLetGoEverything();
		}
		if (hipRigidbody)
		{
			// Starts the 0.2 s camera grace period used in SimulateMovement.
			timeSinceSetRotation = Time.time;
			hipRigidbody.transform.rotation = rotation;
			hipRigidbody.rotation = rotation;
			if (networkObject != null && networkObject.IsServer())
			{
				networkObject.SendRPC(RPC_CLIENT_SET_ROTATION, RPCRecievers.Others, rotation);
			}
		}
		Physics.SyncTransforms();
	}

	public void SetPlayerPositionAndRotation(Vector3 position, Quaternion rotation, bool bResetVelocity = true)
	{
		if (playerBody)
		{
			playerBody.ForceLetGoEverything();
			if (bResetVelocity)
			{
				playerBody.SetRagdollVelocity(Vector3.zero);
			}
		}
		if (hipRigidbody)
		{
			// Sleep clears leftover hip momentum. The detectGroundTime stamp defers the next
			// unforced ground probe by 0.05 s.
			if (bResetVelocity)
			{
				hipRigidbody.Sleep();
			}
			SetActivePlatform(null, true);
			detectGroundTime = Time.time;
			timeSinceSetRotation = Time.time;
			Vector3 center = GetCenterFeetPosition();
			Vector3 dif = hipRigidbody.transform.position - center;
			hipRigidbody.position = position + dif;
			hipRigidbody.rotation = rotation;
			hipRigidbody.transform.SetPositionAndRotation(position + dif, rotation);
			if (networkObject != null && networkObject.IsServer())
			{
				networkObject.SendRPC(RPC_CLIENT_SET_ROTATION, RPCRecievers.Others, rotation);
			}
		}
		Physics.SyncTransforms();
	}

	public void AddForceToBody(Vector3 force, ForceMode forceMode)
	{
		if (hipRigidbody)
		{
			hipRigidbody.AddForce(force, forceMode);
		}
	}

	public Rigidbody GetHipRigidbody()
	{
		return hipRigidbody;
	}

	public float GetSpeedMultiplier()
	{
		return speedMultiplier;
	}

	public float GetJumpMultiplier()
	{
		return jumpMultiplier;
	}

	public bool IsGrounded()
	{
		return bIsGrounded;
	}

	public bool CanJump()
	{
		return bCanJump;
	}

	public PlayerInput GetLastInput()
	{
		return lastInput;
	}

	public PlayerBody GetPlayerBody()
	{
		return playerBody;
	}

	public void Explode(ModWobblyLife.ExplodeData data)
	{
		if (ragdollController)
		{
			ragdollController.Knockout();
		}
	}

	/// <summary>
	/// Horizontal 0.5 with vertical −1 gives (2.5, −7). Any stop handle gives zero.
	/// </summary>
	protected Vector2 GetMovement(float horizontal, float vertical)
	{
		if (lockMovementHandles.Count == 0)
		{
			return new Vector2(SideMovementSpeed * horizontal, vertical * (vertical > 0 ? ForwardMovementSpeed : BackwardMovementSpeed));
		}
		return Vector2.zero;
	}

	/// <summary>
	/// Unregisters from the old platform, registers with the new one and restarts the 0.5 s blend
	/// timer. Clearing with the flag set also forgets the standing collider.
	/// </summary>
	private void SetActivePlatform(Platform platform, bool bUpdateStandingOnCollider = true)
	{
		if (activePlatform == platform)
		{
			return;
		}
		if (activePlatform)
		{
			activePlatform.RemoveOnObject(this);
		}
		timeSincePlatformChange = Time.time;
		activePlatform = platform;
		if (activePlatform)
		{
			activePlatform.AddOnObject(this);
		}
		else
		{
			if (bUpdateStandingOnCollider)
			{
				SetStandingOnCollider(null);
			}
		}
	}

	private void SetStandingOnCollider(Collider collider)
	{
		standingOnCollider = collider;
	}

	public GameObject GetGameObject()
	{
		return gameObject;
	}

	public bool IsNoClipEnabled()
	{
		return bNoClip;
	}

	private void OnDrawGizmos()
	{
		Gizmos.color = CanJump() && bIsGrounded ? Color.green : Color.red;
		if (GetCenterFeetPosition() != Vector3.zero)
		{
			Gizmos.DrawSphere(GetCenterFeetPosition(), GroundRadiusCollider);
		}
	}
}
