/*
 * Cuts trunks on the server: while on, a LumberTreeCut entering the trigger is reported through
 * onTreePlaced and destroyed, and planksPerTree planks are spawned in a row up the spawn point's
 * axis. onPlankSpawned fires once for each plank as it finishes spawning.
 */
using System;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// A mill saw: while on, the server takes a cut tree trunk (LumberTreeCut) put into its trigger,
/// destroys it and spawns planks at the plank spawn point in its place.
/// </summary>
public class LumberMillSaw : HawkNetworkBehaviour
{
    [SerializeField]
    private GameObject plankPrefab;

    [SerializeField]
    private Transform plankSpawnTransform;

    [SerializeField]
    private int planksPerTree = 3;

    [SerializeField]
    private float plankSpacing = 0.5f;

    public Action<HawkNetworkBehaviour> onTreePlaced;
    public Action<HawkNetworkBehaviour> onPlankSpawned;

    /// <summary>
    /// Set only through SetOn and not sent over the network; only the server's value decides
    /// whether trunks are cut.
    /// </summary>
    private bool bOn;

    public void SetOn(bool bOn)
    {
        this.bOn = bOn;
    }

    public bool IsOn()
    {
        return bOn;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!bOn || networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Looks on the hit object, then up its parents, so a hit on a child collider still finds
        // the trunk.
        LumberTreeCut treeCut = other.gameObject.GetComponentElseParent<LumberTreeCut>();
        if (!treeCut)
        {
            return;
        }

        HawkNetworkBehaviour treeBehaviour = treeCut.gameObject.GetComponentElseParent<HawkNetworkBehaviour>();
        if (!treeBehaviour || treeBehaviour.networkObject == null)
        {
            return;
        }

        onTreePlaced?.Invoke(treeBehaviour);
        // The trunk is destroyed before the planks spawn, so onTreePlaced listeners must read it
        // first.
        treeBehaviour.networkObject.Destroy();

        SpawnPlanks();
    }

    private void SpawnPlanks()
    {
        if (!plankPrefab)
        {
            return;
        }

        Transform spawnTransform = plankSpawnTransform ? plankSpawnTransform : transform;
        for (int i = 0; i < planksPerTree; i++)
        {
            // Planks stack along the spawn point's up axis: with 3 planks and spacing 0.5 the
            // offsets are 0, 0.5 and 1.0; a count of 0 or less spawns none.
            Vector3 position = spawnTransform.position + spawnTransform.up * (plankSpacing * i);
            NetworkPrefab.SpawnNetworkPrefab(plankPrefab, plankBehaviour =>
            {
                if (plankBehaviour)
                {
                    onPlankSpawned?.Invoke(plankBehaviour);
                }
            }, position, spawnTransform.rotation);
        }
    }
}
