/*
 * Lets players ride a zip line. The handle sits on a rigidbody joint that can only slide along its
 * local z axis, and it is pulled toward the end of the line by moving the joint's target, then
 * pulled back to the start. Grabbing the handle ragdolls the grabber and every player linked to
 * them by grabs, counts them, and starts the ride. The server runs the motion in FixedUpdate and
 * sends the moving state to all receivers, which start or stop the attached sound. The component
 * is disabled at network start and enabled only while a ride is in progress.
 */
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using Rewired;
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
[RequireComponent(typeof(HawkNetworkBehaviour))]
public class ZipLine : HawkNetworkSubBehaviour, IHandJointOverride
{
	/// <summary>
	/// Speeds are in units per second. During the ride, accelerations are divided by the rider
	/// count.
	/// </summary>
	private const float ZipLineSpeedMax = 40f;

	private const float ZipLineSpeedMin = 5f;

	private const float ZipLineAccleration = 5f;

	private const float ZipLineRetractSpeedMax = 40f;

	private const float ZipLineRetractAccleration = 5f;

	private const float ZipLineSlowDownDistance = 50f;

	private byte RPC_CLIENT_ZIPLINE_STATE;

	[SerializeField]
	private bool bDrawZipline = true;

	[SerializeField]
	private Transform startOfLine;

	[SerializeField]
	private Transform endOfLine;

	[SerializeField]
	private Transform ziplineHandle;

	[SerializeField]
	private Material colorMaterial;

	[SerializeField]
	[EventRef]
	private string zipLineSound = "event:/Objects/Objects_ZipLine";

	private Rigidbody zipLineMoverRigidbody;

	private ConfigurableJoint moverJoint;

	private bool bZipLineMoving;

	private bool bRetracting;

	private int playersCount;

	private float zipSpeed;

	private Vector3 moverEndPosition;

	private EventInstance zipLineSoundEvent;

	private void Awake()
	{
		SetupZipLine();
		if (bDrawZipline)
		{
			DevSpawnFakeLine();
		}
	}

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_ZIPLINE_STATE = networkObject.RegisterRPC(ClientZiplineState);
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		// SetZiplineMoving enables the component again when a ride starts, so FixedUpdate runs
		// only during a ride.
		enabled = false;
	}

	private void SetupZipLine()
	{
		if (startOfLine && ziplineHandle)
		{
			// The handle starts at the line start facing the end, so its local z axis, the one
			// axis the joint leaves free, runs along the line.
			ziplineHandle.transform.position = startOfLine.transform.position;
			ziplineHandle.transform.LookAt(endOfLine);
			zipLineMoverRigidbody = ziplineHandle.GetComponent<Rigidbody>();
			if (!zipLineMoverRigidbody)
			{
				zipLineMoverRigidbody = ziplineHandle.gameObject.AddComponent<Rigidbody>();
			}
			if (zipLineMoverRigidbody)
			{
				zipLineMoverRigidbody.isKinematic = false;
				zipLineMoverRigidbody.interpolation = RigidbodyInterpolation.Interpolate;
				moverJoint = zipLineMoverRigidbody.gameObject.AddComponent<ConfigurableJoint>();
			}
			if (moverJoint)
			{
				moverJoint.xMotion = ConfigurableJointMotion.Locked;
				moverJoint.yMotion = ConfigurableJointMotion.Locked;
				moverJoint.zMotion = ConfigurableJointMotion.Free;
				moverJoint.angularXMotion = ConfigurableJointMotion.Locked;
				moverJoint.angularYMotion = ConfigurableJointMotion.Locked;
				moverJoint.angularZMotion = ConfigurableJointMotion.Locked;
				moverJoint.projectionMode = JointProjectionMode.PositionAndRotation;
				JointDrive zDrive = moverJoint.zDrive;
				// A very stiff spring makes the handle follow the target almost rigidly; the same
				// drive is copied to x and y.
				zDrive.positionSpring = 1000000f;
				moverJoint.zDrive = zDrive;
				moverJoint.xDrive = zDrive;
				moverJoint.yDrive = zDrive;
				// The far-end target is the line vector in the handle's local space, negated
				// because ConfigurableJoint target positions act in the opposite direction.
				moverEndPosition = -zipLineMoverRigidbody.transform.InverseTransformVector(endOfLine.position - startOfLine.position);
			}
		}
		if (ziplineHandle && zipLineMoverRigidbody)
		{
			ziplineHandle.transform.parent = zipLineMoverRigidbody.transform;
			GrabInteract grabInteract = ziplineHandle.gameObject.AddComponent<GrabInteract>();
			if (grabInteract)
			{
				grabInteract.onPlayerArmGrab += OnPlayerArmGrab;
				grabInteract.onPlayerArmRelease += OnPlayerArmRelease;
			}
		}
	}

	private void FixedUpdate()
	{
		// Only the server simulates the motion.
		if (WobblyNetworkManager.Instance.IsServer())
		{
			SimulateZipLineMovement();
		}
	}

	private void SimulateZipLineMovement()
	{
		if (!bZipLineMoving || !moverJoint || !startOfLine || !endOfLine)
		{
			return;
		}
		// Ride progress lives in the joint target: it moves toward moverEndPosition on the way out
		// and back toward zero on retraction.
		Vector3 endPosition = moverJoint.targetPosition;
		int count = UnitySingleton<GameInstance>.Instance.GetPlayerCharacters().Count;
		// The rider count divides the acceleration, so it is bounded below by 1 and above by the
		// number of current players.
		playersCount = Mathf.Clamp(playersCount, 1, count);
		if (!bRetracting)
		{
			endPosition = Vector3.MoveTowards(endPosition, moverEndPosition, Time.fixedDeltaTime * zipSpeed);
			float distanceToEnd = Vector3.Distance(endPosition, moverEndPosition);
			if (distanceToEnd > ZipLineSlowDownDistance)
			{
				// More than 50 units from the end, speed grows by 5 per second shared among the
				// riders; for example, two riders add 2.5 per second.
				zipSpeed += Time.fixedDeltaTime * (ZipLineAccleration / playersCount);
			}
			else
			{
				// Within 50 units, speed is capped in proportion to the distance left, with a
				// floor of 5: at 25 units the cap is 25/50 × 40 = 20.
				zipSpeed = Mathf.Clamp(distanceToEnd / ZipLineSlowDownDistance * ZipLineSpeedMax, 0f, zipSpeed);
				zipSpeed = Mathf.Clamp(zipSpeed, ZipLineSpeedMin, zipSpeed);
			}
			zipSpeed = Mathf.Clamp(zipSpeed, 0f, ZipLineSpeedMax);
			// Within half a unit of the end, the ride reverses and the speed resets, so retraction
			// starts from rest.
			if (distanceToEnd <= 0.5f)
			{
				bRetracting = true;
				zipSpeed = 0f;
			}
		}
		else
		{
			// Retraction accelerates the same way, capped at 40, toward the zero target where the
			// ride began.
			zipSpeed += Time.fixedDeltaTime * (ZipLineRetractAccleration / playersCount);
			zipSpeed = Mathf.Clamp(zipSpeed, 0f, ZipLineRetractSpeedMax);
			endPosition = Vector3.MoveTowards(endPosition, Vector3.zero, Time.fixedDeltaTime * zipSpeed);
			if (Vector3.Distance(endPosition, Vector3.zero) <= 0.5f)
			{
				// Back at the start, the ride ends; this disables the component and broadcasts the
				// stopped state.
				bRetracting = false;
				SetZiplineMoving(false);
				zipSpeed = 0f;
			}
		}
		moverJoint.targetPosition = endPosition;
	}

	private void OnPlayerArmGrab(PlayerCharacter playerCharacter, RagdollHandJoint handJoint)
	{
		// A grab during a ride also resets the speed and recounts the riders, because
		// SetZiplineMoving ignores an unchanged state.
		zipSpeed = 0f;
		SetZiplineMoving(true);
		// The list serves as both the visited set and the rider tally.
		List<PlayerCharacter> handled = new List<PlayerCharacter>();
		OnPlayersArmGrabRecursive(handled, playerCharacter);
		playersCount = handled.Count;
	}

	private void OnPlayerArmRelease(PlayerCharacter playerCharacter, RagdollHandJoint handJoint)
	{
	}

	private void OnPlayersArmGrabRecursive(List<PlayerCharacter> handled, PlayerCharacter playerCharacter)
	{
		// An already visited player ends the walk, so players grabbing each other cannot recurse
		// forever.
		if (handled.Contains(playerCharacter))
		{
			return;
		}
		handled.Add(playerCharacter);
		if (playerCharacter)
		{
			RagdollController ragdollController = playerCharacter.GetRagdollController();
			if (ragdollController)
			{
				ragdollController.Ragdoll();
			}
			PlayerBody playerBody = playerCharacter.GetPlayerBody();
			if (!playerBody)
			{
				return;
			}
			// The walk visits players grabbing this body and the player each hand reports, so a
			// whole chain of linked players is counted.
			foreach (PlayerCharacter item in playerBody.GetPlayersGrabbingYou())
			{
				OnPlayersArmGrabRecursive(handled, item);
			}
			PlayerBody grabbingPlayer;
			RagdollHandJoint leftHand = playerBody.GetLeftHand();
			if (leftHand && (grabbingPlayer = leftHand.GetGrabbingPlayer()))
			{
				OnPlayersArmGrabRecursive(handled, grabbingPlayer.GetPlayerCharacter());
			}
			PlayerBody grabbingPlayer2;
			RagdollHandJoint rightHand = playerBody.GetRightHand();
			if (rightHand && (grabbingPlayer2 = rightHand.GetGrabbingPlayer()))
			{
				OnPlayersArmGrabRecursive(handled, grabbingPlayer2.GetPlayerCharacter());
			}
		}
	}

	private void DevSpawnFakeLine()
	{
		if (!startOfLine || !endOfLine)
		{
			return;
		}
		// Draws the line as a thin cube between start and end, with shadows off and its collider
		// removed so the visual does not collide.
		GameObject lineObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
		if (lineObject)
		{
			MeshRenderer meshRenderer = lineObject.GetComponent<MeshRenderer>();
			if (meshRenderer)
			{
				meshRenderer.sharedMaterial = colorMaterial;
				meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			}
			BoxCollider boxCollider = lineObject.GetComponent<BoxCollider>();
			if (boxCollider)
			{
				Object.Destroy(boxCollider);
				boxCollider = null;
			}
			lineObject.transform.parent = transform;
			lineObject.transform.position = (startOfLine.position + endOfLine.position) / 2f;
			float z = Vector3.Distance(startOfLine.position, endOfLine.position);
			// A unit cube scaled on z by the distance spans the line; ends 30 apart give a 30-unit
			// cube centred on their midpoint.
			lineObject.transform.localScale = new Vector3(0.1f, 0.1f, 1f * z);
			Vector3 forward = endOfLine.position - startOfLine.position;
			lineObject.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
		}
	}

	private void OnDestroy()
	{
		if (zipLineSoundEvent.isValid())
		{
			// Stops at once on destroy so the sound does not outlive the object.
			zipLineSoundEvent.stop(STOP_MODE.IMMEDIATE);
			zipLineSoundEvent.release();
		}
	}

	private void ClientZiplineState(HawkNetReader reader, HawkRPCInfo info)
	{
		bool zipLineMoving = reader.ReadBoolean();
		SetZiplineMoving(zipLineMoving);
	}

	private void SetZiplineMoving(bool zipLineMoving)
	{
		// An unchanged state returns early, so the sound is not restarted and no repeat RPC is
		// sent.
		if (bZipLineMoving == zipLineMoving)
		{
			return;
		}
		bZipLineMoving = zipLineMoving;
		enabled = zipLineMoving;
		if (zipLineMoving)
		{
			// Each ride gets a new sound instance attached to the moving rigidbody.
			zipLineSoundEvent = RuntimeManager.CreateInstance(zipLineSound);
			if (zipLineSoundEvent.isValid())
			{
				RuntimeManager.AttachInstanceToGameObject(zipLineSoundEvent, zipLineMoverRigidbody.transform, zipLineMoverRigidbody);
				zipLineSoundEvent.start();
			}
		}
		else if (zipLineSoundEvent.isValid())
		{
			// On stop, the cue is triggered, then the handle is released and cleared, so isValid
			// is false until the next ride creates a new one.
			zipLineSoundEvent.triggerCue();
			zipLineSoundEvent.release();
			zipLineSoundEvent.clearHandle();
		}
		if (networkObject != null && networkObject.IsServer())
		{
			// Only the server broadcasts. Receivers handle the message through this same method,
			// and the server check stops them from sending it again.
			networkObject.SendRPC(RPC_CLIENT_ZIPLINE_STATE, bClearBuffered: true, RPCRecievers.All, zipLineMoving);
		}
	}

	public bool IsPlayerNonMoveable()
	{
		return true;
	}
}
