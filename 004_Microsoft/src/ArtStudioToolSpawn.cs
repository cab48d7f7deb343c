/*
 * Spawns a networked tool prefab at a set point.
 */
using System;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

[Serializable]
public struct ArtStudioToolSpawn
{
	[SerializeField]
	private AssetReference prefab;

	[SerializeField]
	private Transform spawnPoint;

	public void Spawn(Action<HawkNetworkBehaviour> onSpawned)
	{
		// With an invalid prefab key or no spawn point, nothing is spawned and onSpawned is never
		// called.
		if (this.prefab.RuntimeKeyIsValid() && this.spawnPoint)
		{
			NetworkPrefab.SpawnNetworkPrefab(this.prefab, onSpawned, this.spawnPoint.position, this.spawnPoint.rotation);
		}
	}
}
