/*
 * Cannon obstacle that spawns a projectile prefab on the server when an animation calls Fire with
 * a key. It launches the projectile along the matching force transform and tracks it until it
 * vanishes. Spawn entries are looked up by animationKey in a dictionary built on first use.
 * Disabling the obstacle vanishes every tracked projectile.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;

[Serializable]
class WobbleRunObstacleCannonSpawnData
{
    public string animationKey;
    public Transform spawnTransform;
    public AssetReference prefab;
    public Transform forceTransform;
    public float force = 50;
    public float destoryAfterSeconds = 5;

    /// <summary>
    /// False when either transform is missing or the asset reference has no valid runtime key, so
    /// Fire skips that entry.
    /// </summary>
    public bool IsValid()
    {
        if (!spawnTransform || !forceTransform)
        {
            return false;
        }

        if (!prefab.RuntimeKeyIsValid())
        {
            return false;
        }

        return true;
    }
}

public class WobbleRunObstacleCannon : WobbleRunObstacleAnimation
{
    [SerializeField] private WobbleRunObstacleCannonSpawnData[] spawnDatas;

    private Dictionary<string, WobbleRunObstacleCannonSpawnData> spawnDataDic = null;
    private List<HawkNetworkBehaviour> spawnedObjects = new List<HawkNetworkBehaviour>();

    public void Fire(string animationKey)
    {
        if (!IsObstacleEnabled())
        {
            return;
        }

        if (networkObject != null && networkObject.IsServer())
        {
            // Builds the lookup only on the first server call; later edits to spawnDatas are not
            // seen.
            BakeSpawnData();
            if (spawnDataDic.TryGetValue(animationKey, out WobbleRunObstacleCannonSpawnData spawnData) && spawnData.IsValid())
            {
                NetworkPrefab.SpawnNetworkPrefab(spawnData.prefab, (netObject) =>
                {
                    // The spawn completes in a callback, so the cannon may have been destroyed
                    // meanwhile; the cannon itself is checked before its list is touched.
                    if (netObject && this)
                    { 
                        var rb = netObject.GetComponent<Rigidbody>();

                        if (rb)
                        {
                            // VelocityChange ignores mass: with force 50 the projectile gains 50
                            // units per second along the force transform's forward axis.
                            rb.AddForce(spawnData.forceTransform.forward * spawnData.force, ForceMode.VelocityChange);
                        }

                        spawnedObjects.Add(netObject);
                        netObject.onDestroy.AddCallback((target) => { spawnedObjects.Remove(target); });

                        VanishComponent.VanishAndDestroy(netObject.gameObject, spawnData.destoryAfterSeconds);
                    }
                }, 
                spawnData.spawnTransform.position, spawnData.spawnTransform.rotation, null, true, true, false, true);
            }
        }
    }

    void DestroyAllSpawned()
    {
        foreach (var netObject in spawnedObjects)
        {
            VanishComponent.VanishAndDestroy(netObject.gameObject);
        }

        spawnedObjects.Clear();
    }

    void BakeSpawnData()
    {
        if (spawnDataDic == null)
        {
            spawnDataDic = new Dictionary<string, WobbleRunObstacleCannonSpawnData>();
            if (spawnDatas != null)
            {
                foreach (var spawnData in spawnDatas)
                {
                    // Dictionary.Add throws on a duplicate or null key, so each entry needs its
                    // own non-null animationKey.
                    spawnDataDic.Add(spawnData.animationKey, spawnData);
                }
            }
        }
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
