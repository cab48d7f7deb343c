/*
 * Keeps a pet bed active only while its world chunk is loaded, and empties the bed when its house
 * lock engages. At network start the bed works out its chunk from its position and registers load
 * and unload callbacks with the WorldManager. If the chunk is not loaded yet, it deactivates
 * itself at once. OnDestroy unregisters both callbacks.
 */
using HawkNetworking;
using UMod;
using UnityEngine;

[RequireComponent(typeof(PetBedActionInteract))]
[RequireComponent(typeof(BuyableHouseLock))]
[DisallowMultipleComponent]
public class PetBed : HawkNetworkBehaviour
{
	private Vector2Int chunkPosition;

	private WorldManager worldManager;

	protected override void Awake()
	{
		base.Awake();
		BuyableHouseLock buyableHouseLock = GetComponent<BuyableHouseLock>();
		if (buyableHouseLock)
		{
			buyableHouseLock.onLocked += OnHouseLocked;
		}
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		// Computed once, so the callbacks stay keyed to this chunk even if the bed moves later.
		chunkPosition = WorldManager.WorldToChunkSpace(transform.position);
		worldManager = UnitySingleton<WorldManager>.Instance;
		if (worldManager != null)
		{
			worldManager.AddOnSceneChunkLoadedCallback(chunkPosition, OnSceneChunkLoaded);
			worldManager.AddOnSceneChunkUnloadedCallback(chunkPosition, OnSceneChunkUnloaded);
			if (!worldManager.IsSceneChunkLoaded(chunkPosition))
			{
				OnSceneChunkUnloaded(chunkPosition);
			}
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (worldManager != null)
		{
			worldManager.RemoveOnSceneChunkLoadedCallback(chunkPosition, OnSceneChunkLoaded);
			worldManager.RemoveOnSceneChunkUnloadedCallback(chunkPosition, OnSceneChunkUnloaded);
		}
	}

	private void OnSceneChunkLoaded(Vector2Int chunk)
	{
		gameObject.SetActive(true);
	}

	private void OnSceneChunkUnloaded(Vector2Int chunk)
	{
		gameObject.SetActive(false);
	}

	/// <summary>
	/// Locking the house unassigns every pet in the bed; on the server this also sets each one
	/// following again.
	/// </summary>
	private void OnHouseLocked()
	{
		PetBedActionInteract petBedActionInteract = GetComponent<PetBedActionInteract>();
		if (petBedActionInteract)
		{
			petBedActionInteract.EvaculateAllPets();
		}
	}
}
