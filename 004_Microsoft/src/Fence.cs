/*
 * Breakable fence driven by the server. Collisions, arriving directly or forwarded from child
 * colliders through OnFenceCollisionEnter, break it when the impact momentum reaches BreakForce or
 * when allowed hand-tool hits run out, and explosions break it too. BrakeFence may spawn a random
 * prefab, then either tells other peers to hide the fence and destroys its network object after
 * 0.5 seconds, or, with bDontDestroy set, sends a buffered hide RPC to everyone and keeps the
 * object. Hiding disables the object, and OnDisable asks the assigned batcher to recombine.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class Fence : HawkNetworkBehaviour, IExplode, ModWobblyLife.IModExplode, IFenceBatchable, IVehicleDamageOverride, IDestructable, IProcessSceneChunkObjects
{
	/// <summary>
	/// Compared with relative speed times mass: a 20 kg body at 4 m/s gives 80 and breaks the
	/// fence, while at 3.9 m/s it does not.
	/// </summary>
	private const float BreakForce = 80f;

	private byte RPC_CLIENT_ON_HANDTOOL_HIT;

	private byte RPC_CLIENT_FENCE_DESTROY;

	[SerializeField]
	private Transform fenceParticleSpawnTransform;

	[SerializeField]
	private BaseParticle fenceParticlePrefab;

	[SerializeField]
	private BaseParticle handToolHitParticlePrefab;

	[SerializeField]
	private GameObject[] randomObjectPrefabs;

	[SerializeField]
	[Range(0f, 1f)]
	private float spawnObjectPercentage;

	[SerializeField]
	private bool bAllowVehicles = true;

	[SerializeField]
	private bool bIsFenceBatchable = true;

	[SerializeField]
	private HandTool.HandToolType allowedHandToolType = HandTool.HandToolType.All;

	/// <summary>
	/// Counts down on each accepted tool hit; the fence breaks when it reaches 0.
	/// </summary>
	private byte handToolHitsLeft = 3;

	private bool bDontDestroy;

	/// <summary>
	/// Set by ClientFenceDestroy and checked by BrakeFence so one break is not repeated.
	/// </summary>
	private bool bDestroyed;

	[SerializeField]
	private FenceBatcher fenceBatcher;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_ON_HANDTOOL_HIT = networkObject.RegisterRPC(ClientOnHandToolHit);
		RPC_CLIENT_FENCE_DESTROY = networkObject.RegisterRPC(ClientFenceDestroy);
	}

	private void OnDisable()
	{
		if (fenceBatcher != null)
		{
			fenceBatcher.Recombine();
		}
	}

	public void BrakeFence()
	{
		if (networkObject == null || !networkObject.IsServer() || !base.gameObject.activeInHierarchy || bDestroyed)
		{
			return;
		}
		// Random.value lies in 0..1, so a percentage of 0.25 spawns on about a quarter of breaks;
		// the integer Random.Range excludes its upper bound, so the index stays in range.
		if (spawnObjectPercentage > 0f && fenceParticleSpawnTransform && Random.value <= spawnObjectPercentage && randomObjectPrefabs != null && randomObjectPrefabs.Length != 0)
		{
			GameObject gameObject = randomObjectPrefabs[Random.Range(0, randomObjectPrefabs.Length)];
			if (gameObject)
			{
				NetworkPrefab.SpawnNetworkPrefab(gameObject, null, fenceParticleSpawnTransform.position, fenceParticleSpawnTransform.rotation);
			}
		}
		// The kept fence is hidden by a buffered RPC sent to all peers, so late joiners also see
		// it hidden.
		if (bDontDestroy)
		{
			networkObject.SendRPC(RPC_CLIENT_FENCE_DESTROY, bClearBuffered: true, RPCRecievers.AllBuffered);
			return;
		}
		networkObject.SendRPC(RPC_CLIENT_FENCE_DESTROY, RPCRecievers.Others);
		networkObject.Destroy(0.5f);
	}

	public void OnFenceCollisionEnter(Collision collision)
	{
		OnCollisionEnter(collision);
	}

	private void OnCollisionEnter(Collision collision)
	{
		if (networkObject == null || !networkObject.IsServer() || !base.gameObject.activeInHierarchy)
		{
			return;
		}
		if (collision.rigidbody)
		{
			if (collision.relativeVelocity.magnitude * collision.rigidbody.mass >= BreakForce)
			{
				PlayerVehicleMovement vehicleMovement = collision.gameObject.GetComponentElseParent<PlayerVehicleMovement>();
				// This return also skips the hand-tool check below.
				if (vehicleMovement && !bAllowVehicles)
				{
					return;
				}
				if (vehicleMovement)
				{
					vehicleMovement.ApplyPreviousVelocity();
				}
				BrakeFence();
			}
			if (handToolHitParticlePrefab)
			{
				HandTool handTool = collision.collider.gameObject.GetComponentElseParent<HandTool>();
				// A hit counts only for a matching tool type whose TryHit succeeds.
				if (handTool && handTool.IsToolType(allowedHandToolType) && handTool.TryHit())
				{
					handToolHitsLeft--;
					// Without a contact point no particle is sent, but the hit still counts.
					if (collision.contactCount > 0)
					{
						ContactPoint contact = collision.GetContact(0);
						HandToolHit(contact.point);
					}
					if (handToolHitsLeft == 0)
					{
						BrakeFence();
					}
				}
			}
		}
	}

	private void HandToolHit(Vector3 point)
	{
		// Sent to others only; the server plays no hit particle here.
		networkObject.SendRPC(RPC_CLIENT_ON_HANDTOOL_HIT, RPCRecievers.Others, point);
	}

	public void Explode(ModWobblyLife.ExplodeData data)
	{
		BrakeFence();
	}

	public void SetDontDestroy(bool bDontDestroy)
	{
		this.bDontDestroy = bDontDestroy;
	}

	public FenceBatcher GetFenceBatcher()
	{
		return fenceBatcher;
	}

	public void SetFenceBatcher(FenceBatcher fenceBatcher)
	{
		this.fenceBatcher = fenceBatcher;
	}

	public GameObject GetGameObject()
	{
		return base.gameObject;
	}

	public bool IsFenceBatchable()
	{
		return bIsFenceBatchable;
	}

	public short GetVehicleDamageOverride()
	{
		return 0;
	}

	public bool IsProcessSceneChunkObjectAllowed()
	{
		return false;
	}

	private void ClientOnHandToolHit(HawkNetReader reader, HawkRPCInfo info)
	{
		Vector3 position = reader.ReadVector3();
		ParticleManager.Instance.PopPlayPush(handToolHitParticlePrefab, position, Quaternion.identity);
	}

	private void ClientFenceDestroy(HawkNetReader reader, HawkRPCInfo info)
	{
		// Marked before hiding, so later BrakeFence calls return early.
		bDestroyed = true;
		if (fenceParticlePrefab && fenceParticleSpawnTransform)
		{
			ParticleManager.Instance.PopPlayPush(fenceParticlePrefab, fenceParticleSpawnTransform.position, fenceParticleSpawnTransform.rotation);
		}
		base.gameObject.SetActive(false);
	}
}
