/*
 * Keeps the set of dynamic objects and player vehicles whose colliders are inside this trigger,
 * and raises entered and exited events for them. Trigger entries are counted per behaviour, so a
 * behaviour with several colliders raises the entered event on its first collider in. It raises
 * the exited event on its last collider out, or when it is destroyed while inside. Entry
 * subscribes to the behaviour's onDestroy and exit unsubscribes, so each way out goes through
 * OnNetworkBehaviourExited.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class NetworkBehaviourTrigger : MonoBehaviour
{
    public delegate void NetworkBehaviourTriggerEvent(HawkNetworkBehaviour dynamicObject);

    public NetworkBehaviourTriggerEvent onNetworkBehaviourEntered;
    public NetworkBehaviourTriggerEvent onNetworkBehaviourExited;

    [SerializeField]
    private bool bAllowedDynamicObjects = true;
    [SerializeField]
    private bool bAllowedVehicles = true;

    private Dictionary<HawkNetworkBehaviour, int> behaviourDict = new Dictionary<HawkNetworkBehaviour, int>();
    private List<HawkNetworkBehaviour> networkBehaviours = new List<HawkNetworkBehaviour>();

    public void DestroyAll()
    {
        // Walks backward so that if destroying an entry removes it from the list, the indices
        // still to visit stay valid.
        for (int i = networkBehaviours.Count - 1; i >= 0; i--)
        {
            if (networkBehaviours[i])
            {
                if (networkBehaviours[i] is IDestoryGameObject destroy) destroy.DestroyGameObject();
            }
        }
    }

    private void OnNetworkBehaviourEnter(HawkNetworkBehaviour networkBehaviour)
    {
        networkBehaviour.onDestroy.AddCallback(OnNetworkBehaviourDestroyed);
        onNetworkBehaviourEntered?.Invoke(networkBehaviour);
    }

    private void OnNetworkBehaviourExited(HawkNetworkBehaviour networkBehaviour)
    {
        networkBehaviour.onDestroy.RemoveCallback(OnNetworkBehaviourDestroyed);
        onNetworkBehaviourExited?.Invoke(networkBehaviour);
    }

    private void OnTriggerEnter(Collider other)
    {
        HawkNetworkBehaviour networkBehaviour = null;
        // A DynamicObject on the collider or its parents takes priority; PlayerVehicle is looked
        // up only when no DynamicObject was found or dynamic objects are not allowed.
        if (bAllowedDynamicObjects && networkBehaviour is null) networkBehaviour = other.GetComponentElseParent<DynamicObject>();
        if (bAllowedVehicles && networkBehaviour is null) networkBehaviour = other.GetComponentElseParent<PlayerVehicle>();
        if (networkBehaviour)
        {
            // Example: a vehicle with three colliders entering gives counts 1, 2 and 3, and only
            // the first raises the entered event.
            if (behaviourDict.TryGetValue(networkBehaviour, out int count))
            {
                behaviourDict[networkBehaviour]++;
            }
            else
            {
                networkBehaviours.Add(networkBehaviour);
                behaviourDict.Add(networkBehaviour, 1);
                OnNetworkBehaviourEnter(networkBehaviour);
            }
        }
    }

    private void OnTriggerExit(Collider other)
    {
        HawkNetworkBehaviour networkBehaviour = null;
        if (bAllowedDynamicObjects && networkBehaviour is null) networkBehaviour = other.GetComponentElseParent<DynamicObject>();
        if (bAllowedVehicles && networkBehaviour is null) networkBehaviour = other.GetComponentElseParent<PlayerVehicle>();
        if (networkBehaviour is not null)
        {
            if (behaviourDict.TryGetValue(networkBehaviour, out int count))
            {
                // The exit event fires once the count drops to zero, before the entry is removed.
                if (--behaviourDict[networkBehaviour] <= 0)
                {
                    OnNetworkBehaviourExited(networkBehaviour);

                    networkBehaviours.Remove(networkBehaviour);
                    behaviourDict.Remove(networkBehaviour);
                }
            }
        }
    }

    private void OnNetworkBehaviourDestroyed(HawkNetworkBehaviour networkBehaviour)
    {
        OnNetworkBehaviourExited(networkBehaviour);

        networkBehaviours.Remove(networkBehaviour);
        behaviourDict.Remove(networkBehaviour);
    }

    /// <summary>
    /// Returns the internal list itself, so callers see later changes.
    /// </summary>
    public List<HawkNetworkBehaviour> GetNetworkBehaviours()
    {
        return networkBehaviours;
    }
}
