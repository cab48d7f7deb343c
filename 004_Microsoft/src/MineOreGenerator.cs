/*
 * On the server, at network start, spawns ore at this object's descendant transforms. For each
 * location it rolls the configured generators in order and spawns the first one that passes. Each
 * spawned ore is moved into its location's scene and parented under that location. Locations are
 * gathered once and reused if Generate runs again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent]
public class MineOreGenerator : HawkNetworking.HawkNetworkBehaviour
{
    [SerializeField]
    private MineOreGen[] oreGens;

    List<Transform> oreLocations = new List<Transform>();

    protected override void Awake()
    {

        base.Awake();
    }
    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (networkObject.IsServer())
        {
            Generate();
        }
    }

    void Generate()
    {
        if (oreGens == null) return;

        // GetComponentsInChildren returns this transform and all active descendants, nested ones
        // included. The next line drops this object itself.
        if (oreLocations.Count == 0)
            oreLocations.AddRange(GetComponentsInChildren<Transform>());

        oreLocations.Remove(transform);

        foreach (var oreLocation in oreLocations)
        {
            foreach (var oreGen in oreGens)
            {
                // chance is a percentage. A chance of 30 remaps to 0.7, and Random.value >= 0.7
                // passes about 30% of the time. Earlier generators are tried first, so a later
                // generator only gets its share of what is left.
                var chanceRemapped = 1 - (oreGen.chance / 100.0f);

                if (Random.value >= chanceRemapped)
                {
                    SpawnOre(oreGen, oreLocation);
                    // At most one ore spawns per location. If no roll passes, the location stays
                    // empty.
                    break;
                }
            }
        }
    }
    void SpawnOre(MineOreGen orePrefab, Transform spawnTransform)
    {
        System.Action<HawkNetworking.HawkNetworkBehaviour> callback = (networkBehaviour) =>
        {
            if (networkBehaviour)
            {
                // The ore is moved to its spawn point's scene and then parented, so it follows its
                // location from then on.
                SceneManager.MoveGameObjectToScene(networkBehaviour.gameObject, spawnTransform.gameObject.scene);
                networkBehaviour.gameObject.transform.parent = spawnTransform;
            }
        };

        // An addressable reference takes priority, and the direct prefab is used only when no
        // valid key is set.
        if (orePrefab.orePrefabReference != null && orePrefab.orePrefabReference.RuntimeKeyIsValid())
        {
            NetworkPrefab.SpawnNetworkPrefab(orePrefab.orePrefabReference, callback, spawnTransform.position, spawnTransform.rotation, null, false, true, false, true);
            return;
        }

        if (orePrefab.orePrefab)
        {
            NetworkPrefab.SpawnNetworkPrefab(orePrefab.orePrefab.gameObject, callback, spawnTransform.position, spawnTransform.rotation, null, false, true, false, true);
        }
    }
}
