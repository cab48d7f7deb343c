/*
 * On the server, one animation event starts a coroutine that repeatedly spawns a random prop at a
 * random spawn-point group, and another event stops it. Each spawned prop vanishes after
 * lastForSeconds.
 */
using System;
using System.Collections;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

[Serializable]
internal class WizardPropSpellBookSpell_RainingPropsData
{
	[SerializeField]
	private Transform spawnPoint;

	[SerializeField]
	private AssetReference[] prefabs;

	/// <summary>
	/// Only the server spawns; the call is skipped when there are no prefabs, no spawn point, or
	/// the chosen reference has an invalid key.
	/// </summary>
	public void Spawn(float lastForSeconds)
	{
		if (!HawkNetworkManager.DefaultInstance.IsServer())
		{
			return;
		}
		if (prefabs.Length != 0 && spawnPoint)
		{
			int prefabIndex = UnityEngine.Random.Range(0, prefabs.Length);
			AssetReference assetReference = prefabs[prefabIndex];
			if (assetReference != null && assetReference.RuntimeKeyIsValid())
			{
				NetworkPrefab.SpawnNetworkPrefab(assetReference, delegate(HawkNetworkBehaviour x)
				{
					if (x)
					{
						VanishComponent.VanishAndDestroy(x.gameObject, lastForSeconds);
					}
				}, spawnPoint.position, spawnPoint.rotation, null, true, false, false, true);
			}
		}
	}
}
public class WizardPropSpellBookSpell_RainingProps : WizardPropSpellBookSpell
{
	[SerializeField]
	private float spawnRateSecondsMin = 0.5f;

	[SerializeField]
	private float spawnRateSecondsMax = 1f;

	[SerializeField]
	private float lastForSeconds = 30f;

	[SerializeField]
	private WizardPropSpellBookSpell_RainingPropsData[] spawnbleProps;

	private Coroutine simulateSpawnCoroutine;

	private void AnimationEvent_StartSpawning()
	{
		// The null check keeps a second spawning coroutine from starting while one is held.
		if (networkObject.IsServer() && simulateSpawnCoroutine == null)
		{
			simulateSpawnCoroutine = StartCoroutine(ServerSimulateSpawning());
		}
	}

	private void AnimationEvent_StopSpawning()
	{
		if (simulateSpawnCoroutine != null)
		{
			StopCoroutine(simulateSpawnCoroutine);
		}
	}

	/// <summary>
	/// Checked every frame: with min 0.5 and max 1, each spawn comes 0.5 to 1 s after the previous
	/// one, rounded up to the next frame, and a new interval is drawn after every spawn.
	/// </summary>
	private IEnumerator ServerSimulateSpawning()
	{
		float time = Time.time;
		float seconds = UnityEngine.Random.Range(spawnRateSecondsMin, spawnRateSecondsMax);
		while (true)
		{
			yield return null;
			if (Time.time - time >= seconds)
			{
				time = Time.time;
				seconds = UnityEngine.Random.Range(spawnRateSecondsMin, spawnRateSecondsMax);
				// With an empty array, Range(0, 0) returns 0 and the length check skips indexing.
				int propIndex = UnityEngine.Random.Range(0, spawnbleProps.Length);
				if (spawnbleProps.Length != 0)
				{
					spawnbleProps[propIndex]?.Spawn(lastForSeconds);
				}
			}
		}
	}
}
