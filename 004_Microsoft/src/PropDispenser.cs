/*
 * While switched on by SetRunning, spawns propPrefab on the server every spawnInterval seconds at
 * the dispenser's position and rotation, and passes each spawned object to onPropSpawned.
 */
using System;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class PropDispenser : MonoBehaviour
{
    [SerializeField]
    private GameObject propPrefab;

    [SerializeField]
    private float spawnInterval = 5f;

    public Action<GameObject> onPropSpawned;

    private HawkNetworkManager networkManager;

    private bool bRunning;

    private float time;

    private void Awake()
    {
        networkManager = HawkNetworkManager.DefaultInstance;
    }

    private void Update()
    {
        if (!bRunning)
        {
            return;
        }

        if (!networkManager || !networkManager.IsServer())
        {
            return;
        }

        // time starts at 0 and moves only on a spawn, so if running starts at Time.time 100 the
        // first spawn happens at once; later ones follow every spawnInterval.
        var deltaTime = Time.time - time;
        if (deltaTime >= spawnInterval)
        {
            time = Time.time;

            NetworkPrefab.SpawnNetworkPrefab(propPrefab, (spawnedBehaviour) =>
            {
                if (spawnedBehaviour)
                {
                    onPropSpawned?.Invoke(spawnedBehaviour.gameObject);
                }
            }, transform.position, transform.rotation, null, false, true, false, true);
        }
    }

    public void SetRunning(bool bRunning)
    {
        this.bRunning = bRunning;
    }
}
