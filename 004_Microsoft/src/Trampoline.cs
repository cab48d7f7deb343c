/*
 * On the server, a hit on the trampoline's top side sets the velocity of every rigidbody found
 * under the hit object, under the player bodies of its seat occupiers and on dynamic objects held
 * in a hit player's hands to the incoming velocity plus an upward bounce. A per-trampoline list
 * records the bodies already launched, so repeated contact callbacks in the same physics step skip
 * them; a coroutine empties that list one fixed update later. The bounce sound plays at most once
 * every half second. It is mirrored to other clients by RPC and raises onBounce, which the effect
 * components subscribe to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(HawkNetworkBehaviour))]
public class Trampoline : HawkNetworkSubBehaviour, IPlayerCharacterNonKnockout, IPlayerCharacterPreJump
{
	/// <summary>
	/// Lower and upper limits on the bounce vector's magnitude; the bounce is first clamped to
	/// maxBounceMag and then raised to minBounceMag.
	/// </summary>
	[SerializeField]
	private float minBounceMag = 5f;

	[SerializeField]
	private float maxBounceMag = 40f;

	private const float Sound_Interval = 0.5f;

	/// <summary>
	/// Multiplier applied to the incoming vertical speed to get the bounce.
	/// </summary>
	private const float TrampolineStrengthCo = 1.3f;

	/// <summary>
	/// RPC id, assigned in RegisterRPCs and used by PlayBounceSound.
	/// </summary>
	private byte RPC_SOUND_EVENT_BOUNCE;

	/// <summary>
	/// Time.time of the last bounce sound, used by the Sound_Interval throttle.
	/// </summary>
	private float time;

	public Action onBounce;

	[EventRef]
	[SerializeField]
	private string bounceSound;

	[SerializeField]
	private Transform soundTransform;

	private List<Rigidbody> previousRigidbodies = new List<Rigidbody>();

	private WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();

	private Coroutine previousCoroutine;

	private static List<Rigidbody> rigidbodies = new List<Rigidbody>();

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_SOUND_EVENT_BOUNCE = networkObject.RegisterRPC(ClientSoundEventBounce);
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
	}

	public void OnTrampolineCollisionEnter(CollisionEvent collisionEvent, Collision collision)
	{
		// Only the server handles a hit, and only when the negated relative velocity has no
		// component against transform.up, so side and underside contacts are ignored.
		if (networkObject == null || !networkObject.IsServer() || !enabled || !(Vector3.Dot(-collision.relativeVelocity, transform.up) >= 0f))
		{
			return;
		}
		// The static list is scratch space shared by all trampolines and is emptied before each
		// collision's collection.
		rigidbodies.Clear();
		// A hit on any part of a player resolves to its PlayerBody, so the whole ragdoll is
		// launched together.
		PlayerBody hitPlayerBody = collision.gameObject.GetComponentElseParent<PlayerBody>();
		GameObject hitObject = hitPlayerBody ? hitPlayerBody.gameObject : collision.gameObject;
		if (hitObject)
		{
			hitObject.GetComponentsInChildren<Rigidbody>(rigidbodies);
		}
		ActionEnterExitInteract enterExitInteract = hitObject.GetComponentElseParent<ActionEnterExitInteract>();
		// For an object with seats, the player bodies of the occupants are gathered too; an empty
		// seat or a missing controller or character is skipped.
		if (enterExitInteract)
		{
			for (int i = 0; i < enterExitInteract.GetSeatCount(); i++)
			{
				PlayerSeat seat = enterExitInteract.GetSeat(i);
				if (!seat)
				{
					continue;
				}
				PlayerController occupier = seat.GetOccupier();
				if (!occupier)
				{
					continue;
				}
				PlayerCharacter playerCharacter = occupier.GetPlayerCharacter();
				if (!playerCharacter)
				{
					continue;
				}
				PlayerBody playerBody = playerCharacter.GetPlayerBody();
				if (playerBody)
				{
					playerBody.GetComponentsInChildren<Rigidbody>(rigidbodies);
				}
			}
		}
		// Dynamic objects held in either hand are launched along with the player.
		if (hitPlayerBody)
		{
			RagdollHandJoint leftHand = hitPlayerBody.GetLeftHand();
			RagdollHandJoint rightHand = hitPlayerBody.GetRightHand();
			if (leftHand && leftHand.IsGrabbingObject() && leftHand.GetGrabbingObject().GetComponentElseParent<DynamicObject>())
			{
				rigidbodies.Add(leftHand.GetGrabbingObjectRigidbody());
			}
			if (rightHand && rightHand.IsGrabbingObject() && rightHand.GetGrabbingObject().GetComponentElseParent<DynamicObject>())
			{
				rigidbodies.Add(rightHand.GetGrabbingObjectRigidbody());
			}
		}
		// Removing the body that actually collided lets it be launched again even if another
		// contact already launched it in this step.
		if (collision.rigidbody)
		{
			previousRigidbodies.Remove(collision.rigidbody);
		}
		// Only the local vertical speed is kept. Example with world-up: relativeVelocity (3,-10,0)
		// gives upVelocity (0,10,0), relativeVelocity (3,0,0), bounce (0,13,0) inside [5,40],
		// newVelocity (3,13,0). When the vertical speed is zero, bounce.normalized is zero and the
		// minimum is not applied.
		Vector3 relativeVelocity = collision.relativeVelocity;
		Vector3 localVelocity = transform.InverseTransformDirection(relativeVelocity);
		localVelocity.x = 0f;
		localVelocity.z = 0f;
		Vector3 upVelocity = transform.up * localVelocity.magnitude;
		relativeVelocity += upVelocity;
		Vector3 bounce = upVelocity * TrampolineStrengthCo;
		bounce = Vector3.ClampMagnitude(bounce, maxBounceMag);
		if (bounce.magnitude < minBounceMag)
		{
			bounce = bounce.normalized * minBounceMag;
		}
		Vector3 newVelocity = relativeVelocity + bounce;
		// Every body gets the same velocity; bodies already in previousRigidbodies keep theirs.
		foreach (Rigidbody rigidbody in rigidbodies)
		{
			if (!previousRigidbodies.Contains(rigidbody))
			{
				previousRigidbodies.Add(rigidbody);
				rigidbody.velocity = newVelocity;
			}
		}
		PlayBounceSound();
		// A single pending coroutine per trampoline; the null check stops a second one from
		// starting.
		if (rigidbodies.Count > 0 && previousCoroutine == null)
		{
			previousCoroutine = StartCoroutine(PreviousCoroutine());
		}
	}

	/// <summary>
	/// Waits one fixed update, then clears the launched list and the coroutine handle.
	/// </summary>
	private IEnumerator PreviousCoroutine()
	{
		yield return fixedUpdate;
		previousRigidbodies.Clear();
		previousCoroutine = null;
	}

	private void PlayBounceSound()
	{
		// Throttled per trampoline: a second bounce within 0.5 s of the last sound plays nothing
		// and sends no RPC.
		if (networkObject == null || Time.time - time < Sound_Interval || !networkObject.IsServer())
		{
			return;
		}
		time = Time.time;
		networkObject.SendRPC(RPC_SOUND_EVENT_BOUNCE, RPCRecievers.Others);
		PlayBounceSound_Internal();
	}

	/// <summary>
	/// Runs on the server directly and on other clients through ClientSoundEventBounce; when
	/// soundTransform is unset it falls back to this object's transform before playing.
	/// </summary>
	protected virtual void PlayBounceSound_Internal()
	{
		if (!soundTransform)
		{
			soundTransform = transform;
		}
		if (soundTransform)
		{
			RuntimeManager.PlayOneShotAttached(bounceSound, soundTransform.gameObject);
		}
		onBounce?.Invoke();
	}

	/// <summary>
	/// Refuses the jump whenever the collider being stood on, or one of its parents, has a
	/// CollisionEvent.
	/// </summary>
	public bool IsPlayerAllowedToJump(PlayerCharacter playerCharacter, Collider standingOnCollider)
	{
		if (standingOnCollider.GetComponentElseParent<CollisionEvent>())
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// The server ignores this RPC because PlayBounceSound has already played the sound there.
	/// </summary>
	private void ClientSoundEventBounce(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!networkObject.IsServer())
		{
			PlayBounceSound_Internal();
		}
	}
}
