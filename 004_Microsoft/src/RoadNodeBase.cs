using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

/// <summary>
/// A waypoint of a road that traffic drives along. Every road node type derives from it; each
/// says which node comes next and whether traffic may move onto it or spawn on it.
/// </summary>
[DisallowMultipleComponent]
public abstract class RoadNodeBase : MonoBehaviour
{
    [SerializeField]
    private bool bCanSpawnOnNode = true;

    [Tooltip("Vehicles spawned on this node; empty uses the generic vehicles")]
    [SerializeField]
    private AssetReference[] spawnableVehicles;

    private bool bCanMoveToNode = true;
    private Road parentRoad;
    private Vector3 position;
    private Vector3 forward;

    /// <summary>
    /// The node traffic goes to from this one (a decider picks one of several).
    /// </summary>
    public abstract RoadNodeBase GetNextNode();

    /// <summary>
    /// Every node traffic can go to from this one, for path finding.
    /// </summary>
    public abstract void GetConnectedNodes(List<RoadNodeBase> connectedNodes);

    protected virtual void Awake()
    {
        parentRoad = GetComponentInParent<Road>();
        // Cached so that lookups off the main thread do not touch the transform.
        position = transform.position;
        forward = transform.forward;
    }

    public Road GetParentRoad()
    {
        if (!parentRoad)
        {
            parentRoad = GetComponentInParent<Road>();
        }
        return parentRoad;
    }

    public Vector3 GetPosition()
    {
        return position;
    }

    /// <summary>
    /// The direction traffic drives at this node (cached like the position).
    /// </summary>
    public Vector3 GetForward()
    {
        return forward;
    }

    public bool CanMoveToNode()
    {
        return bCanMoveToNode;
    }

    public void SetCanMoveToNode(bool bCanMoveToNode)
    {
        this.bCanMoveToNode = bCanMoveToNode;
    }

    public bool CanSpawnOnNode()
    {
        return bCanSpawnOnNode && bCanMoveToNode && GetNextNode();
    }

    /// <summary>
    /// With no world manager every chunk counts as loaded, as the traffic manager takes it.
    /// </summary>
    public bool IsInsideLoadedWorld()
    {
        WorldManager worldManager = UnitySingleton<WorldManager>.GetRawInstance();
        return !worldManager || worldManager.IsChunkLoaded(WorldManager.WorldToChunkSpace(position));
    }

    public AssetReference GetSpawnableVehiclePrefab(VehiclesScriptableObject genericVehiclesData)
    {
        if (spawnableVehicles != null && spawnableVehicles.Length > 0)
        {
            return spawnableVehicles[Random.Range(0, spawnableVehicles.Length)];
        }
        return genericVehiclesData ? genericVehiclesData.GetRandom() : null;
    }
}
