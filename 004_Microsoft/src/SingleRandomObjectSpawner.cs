/*
 * On start, rolls once against chance and, on the server only, spawns one randomly chosen
 * networked prefab at this object's position and rotation. With chance 0.5 about half of the
 * spawners produce an object. Clients also roll but never spawn, since the network spawn reaches
 * them from the server.
 */
using System;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

[DisallowMultipleComponent]
public class SingleRandomObjectSpawner : MonoBehaviour
{
    [SerializeField]
    [Range(0.0f, 1.0f)]
    private float chance = 0.5f;
    [SerializeField]
    private AssetReference[] dynamicObjects;
    [SerializeField]
    private string gizmosTextureString;

    private void Start()
    {
        // Check chance
        if (UnityEngine.Random.value <= chance)
        {
            // We are authority of "random" is server
            if (HawkNetworkManager.DefaultInstance.IsServer() && dynamicObjects != null && dynamicObjects.Length != 0)
            {
                // The integer overload excludes the upper bound, so any index into the array can
                // be chosen.
                int randomIndex = UnityEngine.Random.Range(0, dynamicObjects.Length);

                AssetReference reference = dynamicObjects[randomIndex];
                // Null or invalid references silently spawn nothing for this spawner.
                if (reference != null && reference.RuntimeKeyIsValid())
                {
                    NetworkPrefab.SpawnNetworkPrefab(reference, null, transform.position, transform.rotation);
                }
            }
        }
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        // Editor marker: a red unit wire cube, plus an icon when a texture name is set.
        Gizmos.DrawWireCube(transform.position, Vector3.one);

        if (!string.IsNullOrEmpty(gizmosTextureString))
        {
            Gizmos.DrawIcon(transform.position, gizmosTextureString);
        }
    }
}
