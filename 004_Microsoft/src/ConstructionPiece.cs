/*
 * A networked build site that a player first supplies with resources and then finishes with hammer
 * hits. The server owns the hit count and the resources flag: ServerSetHit and
 * ServerSetHasResources send an RPC to all receivers and apply the change locally, and the Client
 * handlers apply received values only on non-server peers. Resources arrive in OnTriggerEnter when
 * a resource bag passes isResourcesAllowed; that turns the colliders solid and grows them in.
 * Hammer collisions then raise the hit count, and OnHitChanged drives a shader fill fraction,
 * toggles the completion objects and raises onHitChanged and onComplete.
 */
using System;
using System.Collections;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class ConstructionPiece : HawkNetworkBehaviour
{
	public Action<ConstructionPiece> onHitChanged;

	public Action<ConstructionPiece> onComplete;

	/// <summary>
	/// Asked in OnTriggerEnter with this piece and the entering network behaviour; resources are
	/// placed only when Invoke returns true.
	/// </summary>
	public HawkFuncBool<ConstructionPiece, HawkNetworkBehaviour> isResourcesAllowed = new HawkFuncBool<ConstructionPiece, HawkNetworkBehaviour>();

	[SerializeField]
	private byte hitsRequiredForComplete = 3;

	[SerializeField]
	private Renderer[] renderers;

	[SerializeField]
	private GameObject[] showOnComplete;

	[SerializeField]
	private BaseParticle hammerHitParticlePrefab;

	[SerializeField]
	private Material hasResourcesMaterial;

	[SerializeField]
	private Material noResourcesMaterial;

	[SerializeField]
	private GameObject colliderScaleGameObject;

	[SerializeField]
	[EventRef]
	private string resourcesPlacedSound = "event:/Objects/ConstructionJob/Objects_ConstructionJob_ResourcesPlaced_Bricks";

	[SerializeField]
	[EventRef]
	private string builtSound = "event:/Objects/ConstructionJob/Objects_ConstructionJob_WallBuilt_Bricks";

	/// <summary>
	/// Ids handed out by RegisterRPCs; they must be registered before any Server method sends them.
	/// </summary>
	private byte RPC_CLIENT_SET_HIT;

	private byte RPC_CLIENT_ON_HAMMER_HIT;

	private byte RPC_CLIENT_SET_HAS_RESOURCES;

	private byte currentHit;

	private bool bHasResources;

	private static int Shader_ConstructedValueID = Shader.PropertyToID("_ConstructedValue");

	private MaterialPropertyBlock propertyBlock;

	/// <summary>
	/// Gathered lazily on the first SetHasResources_Internal call, inactive children included, and
	/// reused afterwards.
	/// </summary>
	private Collider[] colliders;

	private Coroutine scaleColliderCoroutine;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_HIT = networkObject.RegisterRPC(ClientSetHit);
		RPC_CLIENT_ON_HAMMER_HIT = networkObject.RegisterRPC(ClientOnHammerHit);
		RPC_CLIENT_SET_HAS_RESOURCES = networkObject.RegisterRPC(ClientSetHasResources);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		// The property block must exist before OnHitChanged writes to it, so it is created first.
		propertyBlock = new MaterialPropertyBlock();
		// Applies the current count once so renderers and completion objects match it from the
		// start.
		OnHitChanged(currentHit);
	}

	public void ServerReset()
	{
		ServerSetHit(0);
		ServerSetHasResources(bHasResources: false);
	}

	private void ServerSetHit(byte hit)
	{
		// Unchanged values return early, so repeated calls neither resend the RPC nor replay the
		// completion sound and events.
		if (currentHit != hit && networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_SET_HIT, true, RPCRecievers.All, hit);
			OnHitChanged(hit);
		}
	}

	private void OnHitChanged(byte hit)
	{
		currentHit = hit;
		// Example: 2 hits of 3 gives 0.667; 3 hits gives 1.0, which counts as complete.
		float value = (float)(int)currentHit / (float)(int)hitsRequiredForComplete;
		propertyBlock.SetFloat(Shader_ConstructedValueID, value);
		for (int i = 0; i < renderers.Length; i++)
		{
			if (renderers[i])
			{
				renderers[i].SetPropertyBlock(propertyBlock);
			}
		}
		// Called on every change, so resetting to zero hides the showOnComplete objects again; the
		// built sound plays each time this runs with a complete count.
		if (value >= 1f)
		{
			SetIsComplete(bIsComplete: true);
		}
		else
		{
			SetIsComplete(bIsComplete: false);
		}
		if (onHitChanged != null)
		{
			onHitChanged(this);
		}
		// Fires whenever OnHitChanged runs at or above the requirement, including from
		// NetworkStart if the count is already full.
		if (IsComplete() && onComplete != null)
		{
			onComplete(this);
		}
	}

	private void ServerOnHammerHit(Vector3 point)
	{
		if (networkObject != null && networkObject.IsServer())
		{
			// HandleCollisionEnter only calls this while currentHit is below the requirement, so
			// the byte increment stays in range on that path.
			ServerSetHit((byte)(currentHit + 1));
			OnHammerHit(point);
			// The effect is played here directly; ClientOnHammerHit skips the server, so it is not
			// played twice there.
			networkObject.SendRPC(RPC_CLIENT_ON_HAMMER_HIT, RPCRecievers.All, point);
		}
	}

	private void OnHammerHit(Vector3 point)
	{
		if (hammerHitParticlePrefab && UnitySingleton<ParticleManager>.InstanceExists)
		{
			UnitySingleton<ParticleManager>.Instance.PopPlayPush(hammerHitParticlePrefab, point, Quaternion.identity, 1f, SoundRoom.None);
		}
	}

	public void HandleCollisionEnter(Collision collision)
	{
		// Hits are counted only on the server, on an active piece that is not yet complete and has
		// a hit particle assigned.
		if (networkObject != null && networkObject.IsServer() && gameObject.activeInHierarchy && currentHit < hitsRequiredForComplete && hammerHitParticlePrefab != null)
		{
			HandTool handTool = collision.collider.gameObject.GetComponentElseParent<HandTool>();
			if (handTool && handTool.IsToolType(HandTool.HandToolType.Hammer) && handTool.TryHit() && collision.contactCount > 0)
			{
				// The first contact point is where the particle effect is placed.
				ContactPoint contact = collision.GetContact(0);
				ServerOnHammerHit(contact.point);
			}
		}
	}

	private void OnCollisionEnter(Collision collision)
	{
		// Collision handling lives in a public method so other components can forward their
		// collisions into it.
		HandleCollisionEnter(collision);
	}

	private void OnTriggerEnter(Collider other)
	{
		// Once resources are placed the colliders stop being triggers, and further trigger entries
		// are ignored here.
		if (bHasResources)
		{
			return;
		}
		HawkNetworkBehaviour hawkNetworkBehaviour = other.GetComponentElseParent<HawkNetworkBehaviour>();
		if (hawkNetworkBehaviour)
		{
			ConstructionResourceBag constructionResourceBag = hawkNetworkBehaviour.GetComponent<ConstructionResourceBag>();
			if (constructionResourceBag && isResourcesAllowed.Invoke(this, hawkNetworkBehaviour))
			{
				// The bag advances its resource mesh before the piece records that it has
				// resources.
				constructionResourceBag.ServerNextResourceMesh();
				ServerSetHasResources(bHasResources: true);
			}
		}
	}

	private void ClientSetHit(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server already applied this value in ServerSetHit, so only other peers read it.
		if (!networkObject.IsServer())
		{
			byte hit = reader.ReadByte();
			OnHitChanged(hit);
		}
	}

	private void ClientOnHammerHit(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!networkObject.IsServer())
		{
			Vector3 point = reader.ReadVector3();
			OnHammerHit(point);
		}
	}

	private void ClientSetHasResources(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!networkObject.IsServer())
		{
			bool bHasResources = reader.ReadBoolean();
			SetHasResources_Internal(bHasResources);
		}
	}

	private void ServerSetHasResources(bool bHasResources)
	{
		if (this.bHasResources != bHasResources && networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_SET_HAS_RESOURCES, true, RPCRecievers.All, bHasResources);
			SetHasResources_Internal(bHasResources);
		}
	}

	private void SetHasResources_Internal(bool bHasResources)
	{
		this.bHasResources = bHasResources;
		// The material in slot 1 of each renderer shows whether resources are in place.
		Material material = ((!bHasResources) ? noResourcesMaterial : hasResourcesMaterial);
		if (bHasResources && !string.IsNullOrEmpty(resourcesPlacedSound))
		{
			RuntimeManager.PlayOneShot(resourcesPlacedSound, transform.position);
		}
		if (material && renderers != null)
		{
			for (int i = 0; i < renderers.Length; i++)
			{
				if (renderers[i])
				{
					Material[] sharedMaterials = renderers[i].sharedMaterials;
					// Only renderers with at least two material slots are changed; the array is
					// edited and assigned back as a whole.
					if (sharedMaterials.Length > 1)
					{
						sharedMaterials[1] = material;
						renderers[i].sharedMaterials = sharedMaterials;
					}
				}
			}
		}
		if (colliders == null)
		{
			colliders = GetComponentsInChildren<Collider>(includeInactive: true);
		}
		for (int j = 0; j < colliders.Length; j++)
		{
			// Without resources the colliders are triggers so bags can pass in and raise
			// OnTriggerEnter; with resources they become solid.
			colliders[j].isTrigger = !bHasResources;
		}
		if (scaleColliderCoroutine != null)
		{
			StopCoroutine(scaleColliderCoroutine);
			scaleColliderCoroutine = null;
		}
		if (bHasResources)
		{
			// StartCoroutine needs an active GameObject; when inactive, the collider scale is left
			// as it is.
			if (scaleColliderCoroutine == null && gameObject.activeInHierarchy)
			{
				scaleColliderCoroutine = StartCoroutine(ScaleColliderCoroutine());
			}
		}
		else if (colliderScaleGameObject)
		{
			// Removing resources puts the collider scale straight back to full size.
			colliderScaleGameObject.transform.localScale = Vector3.one;
		}
	}

	/// <summary>
	/// Flattens the collider object to zero height, then grows it back to full height over about
	/// one second of fixed time. SyncTransforms makes physics see the flat start at once. Example:
	/// 0.5 s after the start the scale is (1, 0.5, 1); Vector3.Lerp clamps, so the last step lands
	/// on (1, 1, 1).
	/// </summary>
	private IEnumerator ScaleColliderCoroutine()
	{
		float progress = 0f;
		float time = Time.fixedTime;
		Vector3 start = new Vector3(1f, 0f, 1f);
		Vector3 end = new Vector3(1f, 1f, 1f);
		if (colliderScaleGameObject)
		{
			colliderScaleGameObject.transform.localScale = start;
		}
		Physics.SyncTransforms();
		WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
		while (progress <= 1f)
		{
			yield return fixedUpdate;
			progress = (Time.fixedTime - time) / 1f;
			if (colliderScaleGameObject)
			{
				colliderScaleGameObject.transform.localScale = Vector3.Lerp(start, end, progress);
			}
		}
		scaleColliderCoroutine = null;
	}

	private void SetIsComplete(bool bIsComplete)
	{
		for (int i = 0; i < showOnComplete.Length; i++)
		{
			if (showOnComplete[i])
			{
				showOnComplete[i].SetActive(bIsComplete);
			}
		}
		if (bIsComplete && !string.IsNullOrEmpty(builtSound))
		{
			RuntimeManager.PlayOneShot(builtSound, transform.position);
		}
	}

	public bool IsComplete()
	{
		// The same rule OnHitChanged uses through the fill fraction, written as a count
		// comparison.
		return currentHit >= hitsRequiredForComplete;
	}
}
