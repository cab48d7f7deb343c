/*
 * Handles the harvest of a networked crop and the growth animation sent to other peers. Harvest
 * runs on the server: it schedules the crop's network object for destruction, optionally spawns a
 * harvested version at a spawn point, and sends an RPC so each peer runs OnHarvestCrop.
 * OnHarvestCrop hides the crop, plays its particle, grows the spawned object from zero and raises
 * onCropHarvested. Grow only forwards start scale, end scale and time to other peers when the
 * crop's chunk is loaded.
 */
using HawkNetworking;
using UnityEngine;

public class FarmCrop : HawkNetworkBehaviour
{
	/// <summary>
	/// The second argument is the spawned harvested object, or null when none was spawned.
	/// </summary>
	public delegate void OnCropHarvested(FarmCrop farmCrop, HawkNetworkBehaviour cropBehaviour);

	public OnCropHarvested onCropHarvested;

	[SerializeField]
	private GameObject harvestVersionPrefab;

	[SerializeField]
	private BaseParticle harvestParticle;

	private byte RPC_CLIENT_HARVEST;

	private byte RPC_CLIENT_GROW;

	private bool bAllowedToHarvest = true;

	/// <summary>
	/// Passed inverted as the last argument of the harvested-version spawn.
	/// </summary>
	private bool bDontDestroyHarvestedCropsOnChunkUnload;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_HARVEST = networkObject.RegisterRPC(ClientHarvest);
		RPC_CLIENT_GROW = networkObject.RegisterRPC(ClientGrow);
	}

	public bool Harvest(Transform spawnPoint)
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return false;
		}
		if (!IsAllowedToHarvest())
		{
			return false;
		}
		// The crop is destroyed after 3 seconds; until then OnHarvestCrop keeps it hidden.
		networkObject.Destroy(3f);
		// With a spawn point and a prefab, the crop is hidden once the spawn callback runs; with a
		// spawn point but no prefab, nothing more is sent, yet the crop is still destroyed and
		// true returned; with no spawn point, the crop is hidden at once with no spawned object.
		if (spawnPoint)
		{
			if (harvestVersionPrefab)
			{
				NetworkPrefab.SpawnNetworkPrefab(harvestVersionPrefab, delegate(HawkNetworkBehaviour networkBehaviour)
				{
					if (networkBehaviour)
					{
						// True plus the network ID lets clients find the spawned object.
						networkObject.SendRPC(RPC_CLIENT_HARVEST, RPCRecievers.Others, true, networkBehaviour.networkObject.GetNetworkID());
						OnHarvestCrop(networkBehaviour);
					}
				}, spawnPoint.position, spawnPoint.rotation, null, !bDontDestroyHarvestedCropsOnChunkUnload);
			}
		}
		else
		{
			networkObject.SendRPC(RPC_CLIENT_HARVEST, RPCRecievers.Others, false);
			OnHarvestCrop(null);
		}
		// Returns true once the harvest has gone ahead.
		return true;
	}

	public void Grow(float startScale, float endScale, float time)
	{
		// The chunk comes from the crop's world position; the server itself adds no Grow here.
		Vector2Int vector2Int = WorldManager.WorldToChunkSpace(transform.position);
		if (WorldManager.Instance && WorldManager.Instance.IsChunkLoaded(vector2Int) && networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_GROW, RPCRecievers.Others, startScale, endScale, time);
		}
	}

	private void OnHarvestCrop(HawkNetworkBehaviour cropBehaviour)
	{
		if (harvestParticle)
		{
			harvestParticle.PlayAndDestroy();
		}
		gameObject.SetActive(false);
		if (cropBehaviour)
		{
			// Arguments follow the Grow RPC order: start 0, end 1, time 0.5.
			Grow grow = cropBehaviour.gameObject.AddComponent<Grow>();
			if (grow)
			{
				grow.Set(0f, 1f, 0.5f);
			}
			Rigidbody rigidbody = cropBehaviour.GetComponent<Rigidbody>();
			if (rigidbody)
			{
				rigidbody.collisionDetectionMode = CollisionDetectionMode.Continuous;
			}
		}
		onCropHarvested?.Invoke(this, cropBehaviour);
	}

	private void ClientHarvest(HawkNetReader reader, HawkRPCInfo info)
	{
		if (reader.ReadBoolean())
		{
			uint networkObjectID = reader.ReadUInt32();
			// The RPC can name an object that does not yet exist locally, so the hide waits until
			// it does.
			StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkObjectID, delegate(HawkNetworkBehaviour x)
			{
				OnHarvestCrop(x);
			}));
		}
		else
		{
			OnHarvestCrop(null);
		}
	}

	private void ClientGrow(HawkNetReader reader, HawkRPCInfo info)
	{
		Grow orAddComponent = gameObject.GetOrAddComponent<Grow>();
		if (orAddComponent)
		{
			// C# evaluates arguments left to right, so the three reads match the send order:
			// start, end, time.
			orAddComponent.Set(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
		}
	}

	public void SetAllowedToHarvest(bool bAllowedToHarvest)
	{
		this.bAllowedToHarvest = bAllowedToHarvest;
	}

	public bool IsAllowedToHarvest()
	{
		// OnHarvestCrop deactivates the crop, so an already harvested crop fails this check.
		if (!gameObject.activeInHierarchy)
		{
			return false;
		}
		if (!bAllowedToHarvest)
		{
			return false;
		}
		return true;
	}

	public void SetDontDestroyHarvestedCropsOnChunkUnload(bool bDontDestroyHarvestedCropsOnChunkUnload)
	{
		this.bDontDestroyHarvestedCropsOnChunkUnload = bDontDestroyHarvestedCropsOnChunkUnload;
	}
}
