/*
 * Holds a serializable addressable prefab reference and spawns it once over the network at
 * spawnTransform, with a coroutine that waits for the spawn to finish.
 */
using System;
using System.Collections;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

[Serializable]
internal class SewerGrateWorld
{
    [SerializeField] private AssetReference worldPrefab = null;
    [SerializeField] private Transform spawnTransform = null;
    [SerializeField] private bool bSpawnPrefabEditor = true;
    
    private HawkNetworkBehaviour instance;
    private AssetReference spawnedInstance;
    private bool bIsLoading = false;

    public IEnumerator Load()
    {
        if (worldPrefab != null && worldPrefab.RuntimeKeyIsValid())
        {
            // Repeated Load calls made while loading, or after a spawn succeeded, start no new
            // spawn and only wait.
            if (!instance && !bIsLoading)
            {
                bIsLoading = true;
                NetworkPrefab.SpawnNetworkPrefab(worldPrefab, (x =>
                {
                    instance = x;
                    bIsLoading = false;
                }), spawnTransform.position, spawnTransform.rotation, null, false);
            }

            // Resumes when an instance exists or the spawn callback has cleared the loading flag,
            // so a callback with a null result also ends the wait.
            yield return new WaitUntil(() =>
            {
                return instance || !bIsLoading;
            });
        }
    }

    public HawkNetworkBehaviour GetInstance()
    {
        return instance;
    }
}
