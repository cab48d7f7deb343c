/*
 * Server-side record of one tent location. Spawn creates the tent prefab at its transform through
 * an asynchronous network spawn, Destroy vanishes the instance, and GetInstance returns whatever
 * has spawned so far.
 */
using System;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

[Serializable]
internal class WizardTentData
{
	[SerializeField]
	private AssetReference tentPrefab;

	[SerializeField]
	private Transform spawnTransform;

	private HawkNetworkBehaviour spawnedInstance;

	private bool bSpawning;

	private bool bSpawned;

	public void Spawn()
	{
		if (!HawkNetworkManager.DefaultInstance.IsServer() || bSpawned || bSpawning || spawnedInstance)
		{
			return;
		}
		if (spawnTransform && tentPrefab != null && tentPrefab.RuntimeKeyIsValid())
		{
			bSpawning = true;
			// bSpawned is set before the spawn completes. A Destroy that arrives while the spawn
			// is in flight clears the flag, and the callback then destroys the late instance
			// instead of keeping it.
			bSpawned = true;
			NetworkPrefab.SpawnNetworkPrefab(tentPrefab, delegate(HawkNetworkBehaviour x)
			{
				bSpawning = false;
				if (x)
				{
					if (!bSpawned)
					{
						x.networkObject.Destroy();
					}
					else
					{
						spawnedInstance = x;
					}
				}
			}, spawnTransform.position, spawnTransform.rotation, null, false, true, false, true);
		}
	}

	public void Destroy()
	{
		if (!HawkNetworkManager.DefaultInstance.IsServer() || !bSpawned)
		{
			return;
		}
		if (spawnedInstance)
		{
			VanishComponent.VanishAndDestroy(spawnedInstance.gameObject);
			spawnedInstance = null;
		}
		bSpawned = false;
	}

	public HawkNetworkBehaviour GetInstance()
	{
		return spawnedInstance;
	}
}
