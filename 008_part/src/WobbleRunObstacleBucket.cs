/*
 * Extends the animated obstacle with a bucket that spawns network prefabs at configured points
 * when an animation event fires on the server, and tracks them in a list. Each spawned object is
 * scheduled to vanish after destroySpawnedSeconds and removes itself from the list when destroyed.
 * Disabling the obstacle vanishes everything still tracked.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

[Serializable]
class WobbleRunObstacleBucketSpawnData
{
    [SerializeField] private Transform spawnTransform;
    [SerializeField] private AssetReference dynamicObjectPrefab;

    /// <summary>
    /// The owner passes in the list, and the spawn callback fills it asynchronously; a null result
    /// adds nothing.
    /// </summary>
    public void Spawn(float destroyAfterSeconds, List<HawkNetworkBehaviour> spawnedObjects)
    {
        NetworkPrefab.SpawnNetworkPrefab(dynamicObjectPrefab, (netObject) =>
        {
            if (netObject)
            {
                spawnedObjects.Add(netObject);
                netObject.onDestroy.AddCallback((target) => { spawnedObjects.Remove(target); });

                VanishComponent.VanishAndDestroy(netObject.gameObject, destroyAfterSeconds);
            }
        },
        spawnTransform.position, spawnTransform.rotation, null, true, false, false, true);
    }
}

public class WobbleRunObstacleBucket : WobbleRunObstacleAnimation
{
    [SerializeField] private float destroySpawnedSeconds = 8f;
    [SerializeField] private WobbleRunObstacleBucketSpawnData[] spawnDatas;

    List<HawkNetworkBehaviour> spawnedObjects = new List<HawkNetworkBehaviour>();

    /// <summary>
    /// Called by name from an animation event; spawns only on the server and only while the
    /// obstacle is enabled.
    /// </summary>
    void AnimationEvent_Spawn()
    {
        if(IsObstacleEnabled() && networkObject != null && networkObject.IsServer())
        {
            foreach(var spawnData in spawnDatas)
            { 
                spawnData.Spawn(destroySpawnedSeconds, spawnedObjects);
            }
        }
    }

    void DestroyAllSpawned()
    { 
        foreach(var netObject in spawnedObjects)
        {
            if (netObject)
            { 
                VanishComponent.VanishAndDestroy(netObject.gameObject);
            }
        }

        spawnedObjects.Clear();
    }

    protected override void OnObstacleEnabled()
    {
        base.OnObstacleEnabled();
    }

    protected override void OnObstacleDisabled()
    {
        base.OnObstacleDisabled();
        DestroyAllSpawned();
    }
}
