/*
 * A catapult whose slingshot arm is swung by a ConfigurableJoint target rotation once something
 * triggers it. It gets network start and RPC registration through callbacks on the required
 * StaticObject. On the server, FixedUpdate runs a state machine: a trigger entry moves Idle to
 * Preparing, and two seconds later the state becomes Firing and OnFire is called. The joint then
 * swings 90 degrees about X and back to its start rotation, each step ending once within one
 * degree. OnFire plays the sound and, on the server, ragdolls characters near the overlap point
 * and tells other clients to play the sound.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(StaticObject))]
public class Catapult : MonoBehaviour {
	/// <summary>
	/// Degrees about the joint's local X axis that the arm swings to when firing.
	/// </summary>
	private const float XRotFireAngle = 90.0f;

	private enum CatapultSlingshotState {
		Idle,
		Preparing,
		Retracting,
		Firing
	}

	private byte RPC_CLIENT_STATE_FIRE;
	
	[SerializeField] private string catapultFireSound = "event:/Objects/Objects_Catapult";
	
	[SerializeField] private ConfigurableJoint slingShotJoint = null;
	[SerializeField] private Transform catapultOverlapPoint = null;
	
	[SerializeField] private float overlapRadius = 1.0f;
	
	private StaticObject staticObject;
	private HawkNetworkObject networkObject;

	/// <summary>
	/// Time.time when Preparing began; Preparing lasts two seconds from here.
	/// </summary>
	private float prepareTime;
	
	/// <summary>
	/// The arm's local rotation at Awake, the reference for deciding when each swing has arrived.
	/// </summary>
	private Quaternion startRotation;
	
	private new Rigidbody rigidbody;

	private CatapultSlingshotState catapultSlingshotState = CatapultSlingshotState.Idle;

	
	private void Awake() {
		staticObject = GetComponent<StaticObject>();
		rigidbody = GetComponent<Rigidbody>();
		
		if (slingShotJoint) {
			startRotation = slingShotJoint.transform.localRotation;
		}

		if (staticObject) {
			// Subscribes through StaticObject's callbacks, so networkObject and the RPC id are set
			// only after those callbacks run.
			staticObject.networkStart.AddCallback(NetworkStart);
			staticObject.registerRPCs.AddCallback(RegisterRPCs);
		}
	}

	private void NetworkStart(HawkNetworkObject networkObject) {
		this.networkObject = networkObject;
	}

	private void RegisterRPCs(HawkNetworkObject networkObject) {
		RPC_CLIENT_STATE_FIRE = networkObject.RegisterRPC(ClientStateFire);
	}

	private void FixedUpdate() {
		if (staticObject.networkObject == null) {
			return;
		}
		
		if (staticObject.networkObject.IsServer()) {
			ServerFixedUpdate();
		}
	}

	private void ServerFixedUpdate() {
		if (!slingShotJoint || !rigidbody) {
			return;
		}
		
		switch (catapultSlingshotState) {
			case CatapultSlingshotState.Firing:
				// The joint target is relative to the start pose, so arrival is checked against
				// startRotation times this rotation.
				Quaternion targetRotation = Quaternion.Euler(XRotFireAngle, 0.0f, 0.0f);
				slingShotJoint.targetRotation = targetRotation;

				// The body stays kinematic while the arm moves and becomes non-kinematic again
				// only in the Idle branch.
				rigidbody.isKinematic = true;
				
				// Reached fire target rot.
				if (Quaternion.Angle(startRotation * targetRotation, slingShotJoint.transform.localRotation) <= 1.0f) {
					catapultSlingshotState = CatapultSlingshotState.Retracting;
				}
				break;
			case CatapultSlingshotState.Retracting:
				slingShotJoint.targetRotation = Quaternion.identity;
				rigidbody.isKinematic = true;
				
				// Reached start rot.
				if (Quaternion.Angle(startRotation, slingShotJoint.transform.localRotation) <= 1.0f) {
					catapultSlingshotState = CatapultSlingshotState.Idle;
				}
				break;
			case CatapultSlingshotState.Preparing:
				// Example: a trigger at t=5 fires at the first FixedUpdate where Time.time is at
				// least 7.
				if (Time.time - prepareTime >= 2.0f) {
					catapultSlingshotState = CatapultSlingshotState.Firing;
					OnFire();
				}
				break;
			default:
				// Idle is the only state that gives the rigidbody back to physics.
				rigidbody.isKinematic = false;
				break;
		}
	}

	private void OnFire() {
		RuntimeManager.PlayOneShotAttached(catapultFireSound, gameObject);
		
		// Server
		if (networkObject != null && networkObject.IsServer()) {
			// Ragdoll nearby players.
			if (catapultOverlapPoint) {
				int layerMask = LayerMask.GetMask("Ragdoll");
				// Only colliders on the Ragdoll layer within overlapRadius are found, and trigger
				// colliders are ignored.
				Collider[] colliders = Physics.OverlapSphere(catapultOverlapPoint.position, overlapRadius, layerMask, QueryTriggerInteraction.Ignore);
				foreach (Collider collider in colliders) {
					RagdollController ragdollController = collider.GetComponentInParent<RagdollController>();
					if (ragdollController) {
						ragdollController.Ragdoll();
					}
				}
			}
			
			// Others only, since the server already played the sound at the start of OnFire.
			networkObject.SendRPC(RPC_CLIENT_STATE_FIRE, RPCRecievers.Others);
		}
	}
	

	public void OnTriggerEntered(ColliderTriggerEvent eventHandle, Collider collider) {
		// Entries while Preparing, Firing or Retracting are ignored and do not reset the
		// two-second timer.
		if (catapultSlingshotState == CatapultSlingshotState.Idle) {
			catapultSlingshotState = CatapultSlingshotState.Preparing;
			prepareTime = Time.time;
		}
	}

	private void ClientStateFire(HawkNetReader reader, HawkRPCInfo info) {
		// Already preparing/firing on server.
		if (networkObject.IsServer()) {
			return;
		}
		
		// On clients this plays the sound only; their state machine does not move, since
		// FixedUpdate runs it only on the server.
		OnFire();
	}
}
