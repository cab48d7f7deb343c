/*
 * Tracks every networked T whose colliders overlap this trigger and takes those objects down with
 * it. Enter and exit events adjust a per-object count, and a T's own network destroy removes it
 * from the table. Disabling the trigger evacuates the ActionEnterExitInteract components on
 * tracked objects. Destroying the trigger network-destroys the tracked objects that qualify.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public abstract class DestroyTypeOnDestroy<T> : MonoBehaviour where T : HawkNetworkBehaviour
{
    /// <summary>
    /// Counts overlapping colliders per object. An object with two colliders inside reads 2 and
    /// stays tracked until both have exited.
    /// </summary>
    private Dictionary<T, int> destroyObjects = new Dictionary<T, int>();

    private void OnTriggerEnter(Collider other)
    {
        T dObject = other.GetComponentElseParent<T>();
        if (dObject)
        {
            // Object already accounted for
            if (destroyObjects.TryGetValue(dObject, out int count))
            {
                destroyObjects[dObject]++;
                return;
            }

            destroyObjects.Add(dObject, 1);
            // If the object has no network object yet, the destroy hook is attached when its
            // network start fires.
            if (dObject.networkObject != null)
                dObject.networkObject.onDestroy.AddCallback(OnObjectDestroy);
            else
                dObject.networkStart.AddCallback(OnObjectNetworkStart);
        }
    }

    private void OnObjectNetworkStart(HawkNetworkObject networkObject)
    {
        networkObject.onDestroy.AddCallback(OnObjectDestroy);
    }

    private void OnTriggerExit(Collider other)
    {
        T dObject = other.GetComponentElseParent<T>();
        if (dObject && destroyObjects.TryGetValue(dObject, out int count))
        {
            count = --destroyObjects[dObject];
            // The object is only removed at zero: a count going from 2 to 1 keeps it tracked, and
            // going from 1 to 0 drops it and unhooks the destroy callback.
            if (count <= 0)
            {
                destroyObjects.Remove(dObject);
                if (dObject.networkObject != null)
                    dObject.networkObject.onDestroy.RemoveCallback(OnObjectDestroy);
            }
        }
    }

    private void OnObjectDestroy(HawkNetworkObject networkObject)
    {
        T dObject = networkObject.GetNetworkBehaviour() as T;
        if (dObject)
            destroyObjects.Remove(dObject);
    }

    private void OnDisable()
    {
        foreach (var keyPair in destroyObjects)
        {
            if (!keyPair.Key) continue;

            var actionEnterExitInteracts = keyPair.Key.GetComponentsInChildren<ActionEnterExitInteract>();
            if (actionEnterExitInteracts != null)
            {
                foreach (var actionEnterExit in actionEnterExitInteracts)
                    actionEnterExit.EvacuateAll(false);
            }
        }
    }

    private void OnDestroy()
    {
        foreach (var keyPair in destroyObjects)
        {
            if (keyPair.Key && keyPair.Key.networkObject != null)
            {
                // The callback is unhooked before destroying, so the destroy does not route back
                // into OnObjectDestroy while this dictionary is being iterated.
                keyPair.Key.networkObject.onDestroy.RemoveCallback(OnObjectDestroy);

                WorldDynamicObject worldDynamicObject = keyPair.Key.GetComponent<WorldDynamicObject>();
                // A world dynamic object is only destroyed if it moves scene on chunk change; a
                // tracked object without that component is destroyed.
                if (!worldDynamicObject || worldDynamicObject.IsMoveSceneOnChunkChanged())
                {
                    RespawnPropWhenDestroyed respawnProp = keyPair.Key.GetComponent<RespawnPropWhenDestroyed>();
                    if (respawnProp)
                        Destroy(respawnProp);

                    keyPair.Key.networkObject.Destroy();
                }
            }
        }
    }
}
