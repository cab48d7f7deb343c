/*
 * Replaces a standing tree with a falling physics tree after three hand-tool hits, with the server
 * deciding each hit. On the server, OnCollisionEnter counts accepted HandTool hits, plays a hit
 * particle and forwards the contact point to the other clients. The third hit calls CutDownTree,
 * which spawns a networked dynamic tree at the standing tree's pose and pushes it away from the
 * hit point. It then tells clients to hide the standing tree and play the chop sound, and raises
 * onTreeChopped. Clients hide their standing tree only after the spawned object's network ID
 * resolves locally, and bTreeCutdown stops the tree from being cut down twice.
 */
using System;
using System.Collections;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class LumberTree : HawkNetworkBehaviour
{
	private const float RotateForce = 100f;

	[SerializeField]
	[EventRef]
	private string treeChoppedSound = "event:/Objects/WoodcutterJob/Objects_TreeChopped";

	/// <summary>
	/// Remaining hits before cutdown, decremented only on the server.
	/// </summary>
	private byte handToolHitsLeft = 3;

	private byte RPC_CLIENT_HANDTOOL_HIT;

	private byte RPC_CLIENT_ON_TREE_CUTDOWN;

	private byte RPC_CLIENT_ON_TREE_CHOPPED;

	[SerializeField]
	private GameObject lumberTreeDynamicPrefab;

	[SerializeField]
	private GameObject lumberTreeGameObject;

	[SerializeField]
	private BaseParticle handToolHitParticlePrefab;

	/// <summary>
	/// Raised on the server with this tree and the spawned dynamic tree's behaviour, after both
	/// cutdown RPCs have been sent.
	/// </summary>
	public Action<LumberTree,HawkNetworkBehaviour> onTreeChopped;

	private bool bTreeCutdown;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		this.RPC_CLIENT_HANDTOOL_HIT = networkObject.RegisterRPC(ClientHandToolHit);
		this.RPC_CLIENT_ON_TREE_CUTDOWN = networkObject.RegisterRPC(ClientOnTreeCutdown);
		this.RPC_CLIENT_ON_TREE_CHOPPED = networkObject.RegisterRPC(ClientOnTreeChopped);
	}

	private void OnCollisionEnter(Collision collision)
	{
		// Only the server counts hits, and only while the tree stands and the object is active in
		// the hierarchy.
		if (this.bTreeCutdown || this.networkObject == null || !this.networkObject.IsServer() || !gameObject.activeInHierarchy)
		{
			return;
		}
		if (collision.rigidbody)
		{
			HandTool handTool = collision.collider.gameObject.GetComponentElseParent<HandTool>();
			// A hit counts only if TryHit accepts it, a particle prefab is assigned and the
			// collision has at least one contact point.
			if (handTool && handTool.TryHit() && this.handToolHitParticlePrefab && collision.contactCount > 0)
			{
				this.handToolHitsLeft--;
				ContactPoint contact = collision.GetContact(0);
				this.HandToolHit(contact.point);
				// Hits go 3 → 2 → 1 → 0, so the third accepted hit cuts the tree down.
				if (this.handToolHitsLeft == 0)
				{
					this.CutDownTree(contact.point);
				}
			}
		}
	}

	private void HandToolHit(Vector3 point)
	{
		if (this.networkObject == null)
		{
			return;
		}
		if (this.handToolHitParticlePrefab)
		{
			UnitySingleton<ParticleManager>.Instance.PopPlayPush(this.handToolHitParticlePrefab, point, Quaternion.identity);
		}
		// Clients also reach this method through ClientHandToolHit. Only the server forwards the
		// hit, and it sends it to Others because it has already shown the particle itself.
		if (this.networkObject.IsServer())
		{
			this.networkObject.SendRPC(this.RPC_CLIENT_HANDTOOL_HIT, RPCRecievers.Others, point);
		}
	}

	private void CutDownTree(Vector3 lastPoint)
	{
		if (this.bTreeCutdown)
		{
			return;
		}
		// The flag is set before the prefab check, so a missing standing-tree object still blocks
		// later cutdowns but spawns nothing.
		this.bTreeCutdown = true;
		if (!this.lumberTreeGameObject)
		{
			return;
		}
		NetworkPrefab.SpawnNetworkPrefab(this.lumberTreeDynamicPrefab, delegate(HawkNetworkBehaviour networkBehaviour)
		{
			if (networkBehaviour)
			{
				Rigidbody rigidbody = networkBehaviour.GetComponent<Rigidbody>();
				if (rigidbody)
				{
					rigidbody.WakeUp();
					// If the hit point lies east of the body, pushDirection points east. The
					// impulse of 100 then acts westward at a point one unit east and four units
					// up, tipping the tree away from the hit side.
					Vector3 pushDirection = (lastPoint - rigidbody.position).normalized;
					rigidbody.AddForceAtPosition(-pushDirection * 100f, rigidbody.position + pushDirection + Vector3.up * 4f, ForceMode.Impulse);
				}
				// Buffered with a clear, so late joiners also get the spawned tree's ID and hide
				// the standing tree.
				this.networkObject.SendRPC(this.RPC_CLIENT_ON_TREE_CUTDOWN, bClearBuffered: true, RPCRecievers.AllBuffered, networkBehaviour.networkObject.GetNetworkID());
				// Not buffered, so only clients already connected hear the chop sound.
				this.networkObject.SendRPC(this.RPC_CLIENT_ON_TREE_CHOPPED, RPCRecievers.All);
				this.OnTreeCutdown();
				this.onTreeChopped?.Invoke(this, networkBehaviour);
			}
		}, this.lumberTreeGameObject.transform.position, this.lumberTreeGameObject.transform.rotation);
	}

	private void OnTreeCutdown()
	{
		if (this.lumberTreeGameObject)
		{
			this.lumberTreeGameObject.SetActive(false);
		}
		// Hides the standing tree and disables this component, on the server and on each client.
		enabled = false;
	}

	private void ClientOnTreeChopped(HawkNetReader reader, HawkRPCInfo info)
	{
		RuntimeManager.PlayOneShot(this.treeChoppedSound, transform.position);
	}

	private void ClientOnTreeCutdown(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server already ran OnTreeCutdown inside the spawn callback.
		if (!this.networkObject.IsServer())
		{
			uint networkid = reader.ReadUInt32();
			StartCoroutine(this.WaitForCutdownObject(networkid));
		}
	}

	private IEnumerator WaitForCutdownObject(uint networkid)
	{
		// Waits until the spawned tree exists locally, so the standing tree is not hidden before
		// its replacement appears.
		yield return NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkid, null);
		this.OnTreeCutdown();
	}

	private void ClientHandToolHit(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server ignores its own hit RPC, because it already played the particle.
		if (!this.networkObject.IsServer())
		{
			Vector3 point = reader.ReadVector3();
			this.HandToolHit(point);
		}
	}
}
