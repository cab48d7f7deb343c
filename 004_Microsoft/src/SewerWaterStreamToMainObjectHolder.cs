/*
 * First-in-first-out queue of prefab asset Guids that SewerWaterStreamToMain fills when an item
 * goes down the pipe. TryDequeueAwaitingPrefab hands them out in arrival order, and on an empty
 * queue it returns false with Guid.Empty.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.Dynamic)]
public class SewerWaterStreamToMainObjectHolder : UnitySingleton<SewerWaterStreamToMainObjectHolder>
{
    private Queue<Guid> awaitingPrefabs = new Queue<Guid>();

    public void AddAwaitingPrefab(Guid prefabGuid)
    {
        awaitingPrefabs.Enqueue(prefabGuid);
    }

    public bool TryDequeueAwaitingPrefab(out Guid prefabGuid)
    {
        if (awaitingPrefabs.Count > 0)
        {
            prefabGuid = awaitingPrefabs.Dequeue();

            return true;
        }

        prefabGuid = Guid.Empty;
        return false;
    }
}
