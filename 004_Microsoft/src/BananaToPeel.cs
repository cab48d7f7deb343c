/*
 * A banana that turns into a peel when it lands. On its first hit with a stationary surface in the
 * listed layers, facing mostly upward, it spawns the peel network prefab at the contact point and
 * schedules its own destruction 2 s later. Once the peel exists, it raises
 * onServerBananaPeelSpawned and sends the peel's network ID to all clients. Clients wait until
 * that ID resolves, play the split sound at the peel and hide the banana. Independently,
 * NetworkPost destroys the banana 10 s after it is posted.
 */
using System;
using HawkNetworking;
using UnityEngine;

public class BananaToPeel : HawkNetworkSubBehaviour
{
	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		this.RPC_CLIENT_REPLACE = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientReplace));
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		this.collisionMask = LayerMask.GetMask(new string[]
		{
			"Terrain",
			"Default",
			"World",
			"WorldLarge",
			"CameraCollide",
			"Building",
			"MeshDisplacement"
		});
	}

	public override void NetworkPost(HawkNetworkObject networkObject)
	{
		base.NetworkPost(networkObject);
		networkObject.Destroy(10f);
	}

	private void OnCollisionEnter(Collision collision)
	{
		if (this.bSpawning)
		{
			return;
		}
		// Tests the collider's layer bit against the mask built in NetworkStart.
		if ((1 << collision.collider.gameObject.layer & this.collisionMask) == 0)
		{
			return;
		}
		// Ignores moving physics bodies; static colliders and kinematic bodies pass.
		if (collision.rigidbody && !collision.rigidbody.isKinematic)
		{
			return;
		}
		if (!this.bananaPeelPrefab)
		{
			return;
		}
		if (collision.contactCount <= 0)
		{
			return;
		}
		ContactPoint contact = collision.GetContact(0);
		// A dot product of 0.7 or more keeps only surfaces whose normal lies within about 45.6° of
		// straight up.
		if (Vector3.Dot(Vector3.up, contact.normal) < 0.7f)
		{
			return;
		}
		// LookRotation turns forward onto the normal, and the 90° turn about the x axis then maps
		// the peel's up axis onto the normal. The next step adds a random 0–360° turn about
		// contact.normal, applied in the peel's local frame.
		Quaternion peelRotation = Quaternion.LookRotation(contact.normal, Vector3.up) * Quaternion.AngleAxis(90f, Vector3.right);
		float spinAngle = UnityEngine.Random.Range(0f, 360f);
		peelRotation *= Quaternion.AngleAxis(spinAngle, contact.normal);
		this.networkObject.Destroy(2f);
		// Blocks further spawns from later collisions during the 2 s before destruction.
		this.bSpawning = true;
		NetworkPrefab.SpawnNetworkPrefab(this.bananaPeelPrefab.gameObject, delegate(HawkNetworkBehaviour x)
		{
			if (x)
			{
				this.onServerBananaPeelSpawned?.Invoke(x);
				this.networkObject.SendRPC(this.RPC_CLIENT_REPLACE, RPCRecievers.All, new object[]
				{
					x.networkObject.GetNetworkID()
				});
			}
		}, contact.point, peelRotation, null, true, true, false, true);
	}

	private void ClientReplace(HawkNetReader reader, HawkRPCInfo info)
	{
		// Accepts the replacement only when the host sent it.
		if (!info.sender.IsHost)
		{
			return;
		}
		uint networkID = reader.ReadUInt32();
		// Waits until the peel's network object is known locally, so the sound plays at its
		// position.
		StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkID, delegate(HawkNetworkBehaviour x)
		{
			if (x && !string.IsNullOrEmpty(this.splitSound))
			{
				WobblySoundRoomManager.PlayOneShot(this.soundRoom, this.splitSound, x.transform.position);
			}
			gameObject.SetActive(false);
		}));
	}

	private byte RPC_CLIENT_REPLACE;

	public Action<HawkNetworkBehaviour> onServerBananaPeelSpawned;

	[SerializeField]
	private HawkNetworkBehaviour bananaPeelPrefab;

	[SerializeField]
	private SoundRoomData soundRoom;

	[FMODUnity.EventRef]
	[SerializeField]
	private string splitSound = "event:/Objects/GorillaCave/Objects_BananaBackPack_BananaHitsFloor";

	/// <summary>
	/// Bitmask from LayerMask.GetMask, one bit per listed layer.
	/// </summary>
	private int collisionMask;

	private bool bSpawning;
}
