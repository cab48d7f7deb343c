/*
 * Swaps this object for a networked spawn of replacePrefab at the same position and rotation,
 * reports the spawned behaviour through onSpawnedReplacement, then destroys itself in the same
 * Start.
 */
using System;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ToolChunkSorter))]
public class ReplaceProp : MonoBehaviour
{
    [SerializeField] private GameObject replacePrefab = null;

    public Action<HawkNetworkBehaviour> onSpawnedReplacement;

    private void Start()
    {
        if (replacePrefab)
        {
            NetworkPrefab.SpawnNetworkPrefab(replacePrefab, (spawnedReplacement) =>
                {
                    if (spawnedReplacement != null)
                    {
                        onSpawnedReplacement?.Invoke(spawnedReplacement);
                    }
                },
                transform.position, transform.rotation, null, true, true);
        }
        // Runs whether or not a prefab was set.
        Destroy(gameObject);
    }
}
