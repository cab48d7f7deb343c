/*
 * A banana peel that trips the first player to touch it. OnTriggerEnter launches that player as a
 * ragdoll, sends the slip direction to all clients and destroys the network object after 1 s.
 * Clients accept the trigger only from the host; they play a slip particle facing that direction
 * and hide the peel. A separate server call sends a shrink RPC instead, so clients scale the peel
 * to zero before it is destroyed.
 */
using System;
using System.Collections;
using HawkNetworking;
using UnityEngine;

public class BananaPeel : HawkNetworkBehaviour
{
	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		this.RPC_CLIENT_TRIGGER = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientTrigger), RPCValidateMask.Server);
		this.RPC_CLIENT_SHRINK_DESTROY = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientShrinkDestroy), RPCValidateMask.Server);
	}

	private void OnTriggerEnter(Collider other)
	{
		if (this.bTriggered)
		{
			return;
		}
		PlayerCharacter playerCharacter = other.GetComponentElseParent<PlayerCharacter>();
		if (!playerCharacter)
		{
			return;
		}
		// Set before the movement check, so even a player without movement uses up the peel.
		this.bTriggered = true;
		PlayerCharacterMovement playerCharacterMovement = playerCharacter.GetPlayerCharacterMovement();
		if (!playerCharacterMovement)
		{
			return;
		}
		// Example: velocity (4, -1, 0) gives slip direction (1, 0, 0) and ragdoll velocity (4, 2,
		// 0) × 1.5 = (6, 3, 0).
		Vector3 velocity = playerCharacterMovement.GetVelocity();
		velocity.y = 0f;
		Vector3 slipDirection = velocity;
		slipDirection.y = 0f;
		slipDirection.Normalize();
		velocity.y = 2f;
		PlayerBody playerBody = playerCharacterMovement.GetPlayerBody();
		if (playerBody)
		{
			playerBody.SetRagdollVelocity(velocity * 1.5f);
		}
		RagdollController ragdollController = playerCharacter.GetRagdollController();
		if (ragdollController)
		{
			ragdollController.Ragdoll();
		}
		this.networkObject.SendRPC(this.RPC_CLIENT_TRIGGER, RPCRecievers.All, new object[]
		{
			slipDirection
		});
		this.networkObject.Destroy(1f);
	}

	private IEnumerator Shrink(float seconds)
	{
		float time = Time.time;
		float t = 0f;
		Vector3 startScale = transform.localScale;
		// t can pass 1 on the last frame, but Vector3.Lerp clamps it, so the scale ends exactly at
		// zero before the object is deactivated.
		while (t <= 1f)
		{
			yield return null;
			t = (Time.time - time) / seconds;
			transform.localScale = Vector3.Lerp(startScale, Vector3.zero, t);
		}
		gameObject.SetActive(false);
		yield break;
	}

	public void ServerShrinkAndDestroy(float seconds)
	{
		if (this.networkObject == null || !this.networkObject.IsServer())
		{
			return;
		}
		this.networkObject.SendRPC(this.RPC_CLIENT_SHRINK_DESTROY, RPCRecievers.All, new object[]
		{
			seconds
		});
		// Destruction waits 1 s beyond the shrink time so clients can finish shrinking first.
		this.networkObject.Destroy(seconds + 1f);
	}

	private void ClientShrinkDestroy(HawkNetReader reader, HawkRPCInfo info)
	{
		// Ignores repeated shrink requests while a shrink is already running.
		if (this.shrinkCoroutine != null)
		{
			return;
		}
		// Unity cannot start a coroutine on an inactive object, for example a peel already hidden
		// by ClientTrigger.
		if (!gameObject.activeInHierarchy)
		{
			return;
		}
		this.shrinkCoroutine = StartCoroutine(this.Shrink(reader.ReadSingle()));
	}

	private void ClientTrigger(HawkNetReader reader, HawkRPCInfo info)
	{
		// Accepts the trigger only when the host sent it.
		if (!info.sender.IsHost)
		{
			return;
		}
		Vector3 forward = reader.ReadVector3();
		BaseParticle baseParticle = this.slipParticleInstance.Pop();
		if (baseParticle)
		{
			baseParticle.transform.forward = forward;
			baseParticle.Play();
			this.slipParticleInstance.Push();
		}
		gameObject.SetActive(false);
	}

	private byte RPC_CLIENT_TRIGGER;

	private byte RPC_CLIENT_SHRINK_DESTROY;

	[SerializeField]
	private BaseParticleInstance slipParticleInstance;

	private bool bTriggered;

	private Coroutine shrinkCoroutine;
}
