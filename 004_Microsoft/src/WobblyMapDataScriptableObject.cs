/*
 * Keeps one map prefab instance shared by the players who have loaded it, counted through a set of
 * player controllers. Load records the player with the WobblyMap singleton and starts an async
 * instantiation only when no instance exists or is already loading. Unload drops the player and
 * destroys the instance once the set is empty, and MakeVisibleIfContains shows the instance only
 * for players in the set.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

[CreateAssetMenu(fileName = "WobblyMapData", menuName = "ScriptableObjects/Data/WobblyMapData", order = 1)]
public class WobblyMapDataScriptableObject : ScriptableObject
{
    [SerializeField] private AssetReference mapPrefab;
    [SerializeField] private float heightOffset;
    [SerializeField] private bool bShowDefaultMap = true;
    [SerializeField] private string mapArea;

    private GameObject mapInstance;

    /// <summary>
    /// Because this is a HashSet, loading the same player twice counts once, and a single Unload
    /// removes that player.
    /// </summary>
    private HashSet<PlayerController> loadRef = new HashSet<PlayerController>();

    private bool bLoading = false;

    public bool MakeVisibleIfContains(PlayerController playerController)
    {
        // Returns true only when an instance exists and the player is in the set; otherwise an
        // existing instance is hidden, and with no instance nothing happens.
        if (mapInstance)
        {
            if (loadRef.Contains(playerController))
            {
                mapInstance.SetActive(true);
                return true;
            }
            else
            {
                mapInstance.SetActive(false);
            }
        }
        return false;
    }

    internal void Load(PlayerController playerController)
    {
        WobblyMap wobblyMap = UnitySingleton<WobblyMap>.Instance;
        if (!wobblyMap)
        {
            return;
        }

        wobblyMap.AddToArea(playerController, this);
        loadRef.Add(playerController);

        // A repeated Load while the map is loading or already loaded only registers the player. If
        // an earlier load failed, bLoading is clear and no instance exists, so this call tries
        // again.
        if(bLoading || mapInstance)
        {
            return;
        }

        if (mapPrefab.RuntimeKeyIsValid())
        {
            bLoading = true;
            mapPrefab.InstantiateAsync(wobblyMap.GetAnchorTransform(), true).Completed += (x) =>
            {
                this.bLoading = false;
                if (x.Status == AsyncOperationStatus.Succeeded)
                {
                    this.mapInstance = x.Result;
                    // The instance is spawned in world space under the anchor, then lifted by
                    // heightOffset and hidden until MakeVisibleIfContains shows it.
                    this.mapInstance.transform.position += Vector3.up * heightOffset;
                    this.mapInstance.SetActive(false);

                    // Every player unloaded while the prefab was loading, so the new instance is
                    // discarded at once.
                    if (loadRef.Count <= 0)
                    {
                        AddressablesHelper.DestroyRelease(this.mapInstance);
                        this.mapInstance = null;
                    }
                    else
                    {
                        if (wobblyMap)
                        {
                            wobblyMap.AddMap(this);
                        }
                    }
                }
            };
        }
    }

    internal void Unload(PlayerController playerController)
    {
        WobblyMap wobblyMap = UnitySingleton<WobblyMap>.GetRawInstance();
        if (wobblyMap)
        {
            wobblyMap.RemoveFromArea(playerController, this);
        }

        // The instance is destroyed when the last listed player unloads, so others still referencing
        // it keep it.
        if (loadRef.Remove(playerController) && loadRef.Count <= 0)
        {
            // If the instance is still loading, this block is skipped, and the completion callback
            // later finds the set empty and discards it.
            if (mapInstance)
            {
                AddressablesHelper.DestroyRelease(this.mapInstance);
                this.mapInstance = null;

                if(UnitySingleton<WobblyMap>.InstanceExists)
                {
                    UnitySingleton<WobblyMap>.Instance.RemoveMap(this);
                }
            }
        }
    }

    public bool ShouldShowDefaultMap()
    {
        return bShowDefaultMap;
    }

    public int GetAreaHashCode()
    {
        // Maps that share the same area string get the same value, and a map with no area gets 0.
        if (!string.IsNullOrEmpty(mapArea))
        {
            return mapArea.GetHashCode();
        }

        return 0;
    }
}
