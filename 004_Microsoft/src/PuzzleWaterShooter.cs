/*
 * Drives a timed water jet. On the server a coroutine flips the jet on and off every toggleSeconds
 * and broadcasts the state, so each receiver plays or stops the particle. While on, once
 * forceOffsetTime has passed since the toggle, every rigidbody in rigidbodyTrigger is pushed along
 * the particle's forward axis each frame, and any RagdollController above it is knocked out. The
 * server loop only starts when both the trigger and the particle are assigned.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class PuzzleWaterShooter : HawkNetworkBehaviour
{
	private byte RPC_CLIENT_SET_ON;

	[SerializeField]
	private float offsetTime;

	[SerializeField]
	private float toggleSeconds = 3f;

	[SerializeField]
	private BaseParticle particle;

	[SerializeField]
	private RigidbodyTriggerEvent rigidbodyTrigger;

	[SerializeField]
	private float force = 10f;

	[SerializeField]
	private float forceOffsetTime;

	private bool bOn;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		if (networkObject.IsServer() && rigidbodyTrigger && particle)
		{
			StartCoroutine(ServerUpdate());
		}
	}

	private IEnumerator ServerUpdate()
	{
		bool bCurrentState = false;
		// offsetTime delays the first toggle: with offsetTime 1 and toggleSeconds 3, the jet first
		// turns on 4 seconds after start.
		float time = Time.time + offsetTime;
		while (true)
		{
			yield return null;
			if (Time.time - time >= toggleSeconds)
			{
				time = Time.time;
				bCurrentState = !bCurrentState;
				networkObject.SendRPC(RPC_CLIENT_SET_ON, RPCRecievers.All, bCurrentState);
			}
			if (!bCurrentState || !(Time.time - time >= forceOffsetTime))
			{
				continue;
			}
			List<Rigidbody> rigidbodies = rigidbodyTrigger.GetRigidbodies();
			for (int i = 0; i < rigidbodies.Count; i++)
			{
				Rigidbody rigidbody = rigidbodies[i];
				if (rigidbody)
				{
					rigidbody.AddForce(particle.transform.forward * force, ForceMode.Acceleration);
					RagdollController ragdollController = rigidbody.GetComponentInParent<RagdollController>();
					if (ragdollController)
					{
						ragdollController.Knockout();
					}
				}
			}
		}
	}

	private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
	{
		if (particle)
		{
			bOn = reader.ReadBoolean();
			if (bOn)
			{
				particle.Play();
			}
			else
			{
				particle.Stop();
			}
		}
	}
}
