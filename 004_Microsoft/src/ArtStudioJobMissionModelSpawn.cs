/*
 * Spawns a studio model prefab at a fixed transform. It then clears other models from the area and
 * moves nearby players to spawn points before passing the new object to the callback.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

[Serializable]
public class ArtStudioJobMissionModelSpawn
{
	[SerializeField]
	private AssetReference prefab;

	[SerializeField]
	private Transform spawnTransform;

	public void Spawn(Action<HawkNetworkBehaviour> onComplete, PlayerCharacterSpawnPoint[] spawnPoints)
	{
		// On a bad prefab key or a missing transform, the callback still runs with null, so
		// callers can rely on it being called.
		if (!this.prefab.RuntimeKeyIsValid() || !this.spawnTransform)
		{
			onComplete?.Invoke(null);
			return;
		}
		NetworkPrefab.SpawnNetworkPrefab(this.prefab, delegate (HawkNetworkBehaviour x)
		{
			HashSet<PlayerCharacter> nearbyCharacters = new HashSet<PlayerCharacter>();
			// Checks a 5 unit radius on all layers, ignoring triggers.
			Collider[] colliders = Physics.OverlapSphere(this.spawnTransform.position, 5f, int.MaxValue, QueryTriggerInteraction.Ignore);
			foreach (Collider collider in colliders)
			{
				ArtStudioModel existingModel = collider.GetComponentElseParent<ArtStudioModel>();
				if (existingModel && existingModel.gameObject.activeInHierarchy)
				{
					// Any other active model overlapping the spot is removed; the new model itself
					// is kept.
					if (x != existingModel)
					{
						VanishComponent.VanishAndDestroy(existingModel.gameObject);
					}
					continue;
				}
				PlayerCharacter playerCharacter = collider.GetComponentInParent<PlayerCharacter>();
				if (playerCharacter)
				{
					// A HashSet, so a character with several colliders is moved only once.
					nearbyCharacters.Add(playerCharacter);
				}
			}
			int spawnIndex = 0;
			BaseGamemode gamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
			if (gamemode && spawnPoints != null && spawnPoints.Length != 0)
			{
				foreach (PlayerCharacter character in nearbyCharacters)
				{
					// Round robin: 3 characters and 2 points use points 0, 1, 0.
					PlayerCharacterSpawnPoint spawnPoint = spawnPoints[spawnIndex % spawnPoints.Length];
					if (spawnPoint)
					{
						gamemode.SpawnPlayerCharacter(character.GetPlayerController(), null, spawnPoint, bOwnerFocus: true);
					}
					spawnIndex++;
				}
			}
			onComplete?.Invoke(x);
		}, this.spawnTransform.position, this.spawnTransform.rotation, null, bUseChunkSystem: false);
	}
}
