/*
 * A grabbable cannon that lights a fuse when something solid enters its fire trigger and then
 * fires. Its rigidbody stays kinematic except while the handle is held. SetCannonState drives the
 * flow: Fuse starts a coroutine that plays the fuse particle, waits fuseCountdown seconds and then
 * sets Fire. On the server, Fire pushes and ragdolls what overlaps the fire capsule, tells other
 * clients to play the fire effect and returns to Idle. Fuse particle changes on the server are
 * mirrored to other clients by an RPC that carries a bool.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

[DisallowMultipleComponent]
public class Cannon : HawkNetworkBehaviour {
	public enum CannonState {
		Idle,
		Fuse,
		Fire
	}
	
	private byte RPC_CLIENT_SET_FUSE;
	private byte RPC_CLIENT_FIRE;
	
	[SerializeField] private Rigidbody cannonRigidbody = null;
	
	[SerializeField] private GrabStat handleGrab = null;

	[SerializeField] private BaseParticle fireParticle;
	[SerializeField] private BaseParticle fuseParticle;

	[SerializeField] private ColliderTriggerEvent fireTriggerEvent = null;
	[SerializeField] private ColliderTriggerDetection fireCapsule = null;
	[SerializeField] private float fireForce = 200.0f;

	[SerializeField] private float fuseCountdown = 3.0f;

	/// <summary>
	/// Assigned only in SetCannonState; the trigger can start a fuse only while this is Idle.
	/// </summary>
	private CannonState cannonState = CannonState.Idle;
	/// <summary>
	/// Handle of the running fuse countdown, stopped and cleared by every SetCannonState call.
	/// </summary>
	private Coroutine fuseCoroutine;
	
	
	protected override void Start() {
		base.Start();

		if (handleGrab) {
			handleGrab.onFirstGrab += OnFirstArmGrab;
			handleGrab.onLastRelease += OnLastArmRelease;
		}

		if (cannonRigidbody) {
			// Kinematic until the first hand grabs the handle, so the cannon does not move on its
			// own.
			cannonRigidbody.isKinematic = true;
		}

		if (fireTriggerEvent) {
			fireTriggerEvent.onTriggerEnter.AddListener(OnFireTriggerEvent);
		}
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject) {
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_FUSE = networkObject.RegisterRPC(ClientSetFuse);
		RPC_CLIENT_FIRE = networkObject.RegisterRPC(ClientFire);
	}

	/// <summary>
	/// Example: with fuseCountdown 3, the fuse particle starts at t, stops at t+3, and the cannon
	/// fires right after.
	/// </summary>
	private IEnumerator FuseCoroutine() {
		SetFuseSound(bFuse: true);
		yield return new WaitForSeconds(fuseCountdown);
		SetFuseSound(bFuse: false);
		SetCannonState(CannonState.Fire);
	}

	private void Fire() {
		// Server
		if (networkObject != null && networkObject.IsServer()) {
			// Ragdoll nearby players.
			if (fireCapsule) {
				// Each collider is handled on its own, so a rigidbody with several colliders in
				// the capsule gets one impulse per collider, and Ragdoll may be called more than
				// once for one character.
				foreach (Collider collider in fireCapsule.GetOverlappingColliders()) {
					if (!collider) {
						continue;
					}
					
					RagdollController ragdollController = collider.GetComponentInParent<RagdollController>();
					if (ragdollController) {
						ragdollController.Ragdoll();
					}

					Rigidbody attachedRigidbody = collider.attachedRigidbody;
					if (attachedRigidbody) {
						// The impulse points along the capsule's forward axis with a size of
						// fireForce, 200 by default.
						attachedRigidbody.AddForce(fireCapsule.transform.forward * fireForce, ForceMode.Impulse);
					}
				}
			}
			
			// Others only, because the server plays its own effect through Fire_Internal below.
			networkObject.SendRPC(RPC_CLIENT_FIRE, RPCRecievers.Others);
			// Returning to Idle lets a later trigger entry light the fuse again.
			SetCannonState(CannonState.Idle);
		}

		// Runs on every machine that reaches Fire, server or not, so the effect plays where the
		// state was set.
		Fire_Internal();
	}

	
	private void Fire_Internal() {
		if (fireParticle) {
			fireParticle.Play();
		}
	}

	public void SetCannonState(CannonState cannonState) {
		this.cannonState = cannonState;

		// Any state change cancels a pending countdown; for example, setting Idle during the fuse
		// stops the cannon from firing.
		if (fuseCoroutine != null) {
			StopCoroutine(fuseCoroutine);
			fuseCoroutine = null;
		}

		switch (cannonState) {
			case CannonState.Fuse:
				fuseCoroutine = StartCoroutine(FuseCoroutine());
				break;
			case CannonState.Fire:
				Fire();
				break;
		}
	}

	private void OnFirstArmGrab(PlayerCharacter playerCharacter, RagdollHandJoint handJoint) {
		if (cannonRigidbody) {
			cannonRigidbody.isKinematic = false;
		}
	}
	
	private void OnLastArmRelease(PlayerCharacter playerCharacter, RagdollHandJoint handJoint) {
		if (cannonRigidbody) {
			cannonRigidbody.isKinematic = true;
		}
	}
	
	private void OnFireTriggerEvent(ColliderTriggerEvent triggerEvent, Collider collider) {
		// Colliders belonging to the cannon itself and trigger colliders can never light the fuse.
		if (collider.transform.IsChildOf(transform)) {
			return;
		}
		
		if (collider.isTrigger) {
			return;
		}

		// Nothing happens until the network object exists, because the fuse path sends RPCs
		// through it.
		if (networkObject == null) {
			return;
		}

		// Only Idle moves to Fuse, so contacts during the countdown or firing do not restart it.
		if (cannonState == CannonState.Idle) {
			SetCannonState(CannonState.Fuse);
		} 
	}

	private void ClientFire(HawkNetReader reader, HawkRPCInfo info) {
		// Already fired on server.
		if (networkObject.IsServer()) {
			return;
		}

		Fire_Internal();
	}

	private void ClientSetFuse(HawkNetReader reader, HawkRPCInfo info) {
		// Already fused on server.
		if (networkObject.IsServer()) {
			return;
		}

		// Reads the bool that SetFuseSound writes: true plays the fuse particle, false stops it.
		SetFuseSound_Internal(reader.ReadBoolean());
	}
	
	
	private void SetFuseSound(bool bFuse) {
		SetFuseSound_Internal(bFuse);

		// Server
		if (networkObject != null && networkObject.IsServer()) {
			networkObject.SendRPC(RPC_CLIENT_SET_FUSE, RPCRecievers.Others, bFuse);
		}
	}

	private void SetFuseSound_Internal(bool bFuse) {
		if (fuseParticle) {
			if (bFuse) {
				fuseParticle.Play();
			} else {
				fuseParticle.Stop();
			}
		}
	}
}
