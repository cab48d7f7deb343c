/*
 * Makes a trigger volume in which chosen colliders stop colliding with objects that take part in
 * water interaction, and tells each such object once when it first enters and once when it last
 * leaves. The colliders to ignore come from GUID components that the GUID manager resolves: those
 * already registered are picked up in Awake, and those assigned or unassigned later arrive through
 * callbacks registered in OnEnable and removed in OnDisable. The enter and exit handlers keep
 * per-collider and per-object reference counts, so an object with several colliders is only
 * notified on its first enter and its last exit. RemoveFromMask clears an object's entries at once
 * without an exit notification.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class WaterMask : MonoBehaviour
{
    [SerializeField]
    private string[] objectGUIDsToIgnoreOnTrigger;

    /// <summary>
    /// Shared by every WaterMask instance as a scratch buffer for RemoveFromMask, so it is cleared
    /// before each use.
    /// </summary>
    private static List<Collider> cacheColliders = new List<Collider>();

    /// <summary>
    /// Colliders that must not collide with objects inside the mask; duplicates are possible
    /// because nothing checks for them.
    /// </summary>
    private List<Collider> ignoreColliders = new List<Collider>();
    /// <summary>
    /// Counts how many enter events are still open for each collider inside the mask; collisions
    /// are restored only when a count reaches zero.
    /// </summary>
    private Dictionary<Collider, int> objectColliders = new Dictionary<Collider, int>();
    /// <summary>
    /// Counts open enter events per interacting object, summed over all its colliders, so that
    /// OnEnteredWaterMask and OnExitedWaterMask fire once each.
    /// </summary>
    private Dictionary<IWaterInteract, int> waterInteracts = new Dictionary<IWaterInteract, int>();

    /// <summary>
    /// Awake runs before OnEnable, so components that are already registered are handled here, and
    /// only later assignments go through the callbacks.
    /// </summary>
    void Awake()
    {
        if(objectGUIDsToIgnoreOnTrigger != null)
        {
            foreach (var objectGUID in objectGUIDsToIgnoreOnTrigger)
            {
                Guid guid = Guid.Parse(objectGUID);
                List<GUIDComponent> guidComponents = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(guid);
                if (guidComponents != null)
                {
                    foreach (var guidComponent in guidComponents)
                    {
                        if(guidComponent)
                        {
                            AddColliders(guidComponent);
                        }
                    }
                }
            }
        }
    }

    private void OnEnable()
    {
        if (objectGUIDsToIgnoreOnTrigger == null)
        {
            return;
        }

        foreach (var objectGUID in objectGUIDsToIgnoreOnTrigger)
        {
            Guid guid = new Guid(objectGUID);
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(guid, AddColliders);
            UnitySingleton<GUIDComponentManager>.Instance.AddUnassignedCallback(guid, RemoveColliders);
        }
    }

    private void OnDisable()
    {
        if (objectGUIDsToIgnoreOnTrigger == null)
        {
            return;
        }

        foreach (var objectGUID in objectGUIDsToIgnoreOnTrigger)
        {
            Guid guid = new Guid(objectGUID);
            // Only unregisters when the manager instance still exists.
            if (UnitySingleton<GUIDComponentManager>.InstanceExists)
            {
                UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(guid, AddColliders);
                UnitySingleton<GUIDComponentManager>.Instance.RemoveUnassignedCallback(guid, RemoveColliders);
            }
        }
    }

    /// <summary>
    /// Turns off collisions between every new ignore collider and every collider already inside the
    /// mask, so objects that are in the water when the collider appears are covered too.
    /// </summary>
    private void AddColliders(GUIDComponent guidComponent)
    {
        Collider[] colliders = guidComponent.GetComponentsInChildren<Collider>();
        foreach (var collider in colliders)
        {
            foreach (var kvp in objectColliders)
            {
                Physics.IgnoreCollision(collider, kvp.Key);
            }
        }
        ignoreColliders.AddRange(colliders);
    }

    /// <summary>
    /// Only drops the colliders from the list, so later entries are no longer affected; pairs that
    /// were already ignored through Physics.IgnoreCollision stay ignored.
    /// </summary>
    private void RemoveColliders(GUIDComponent guidComponent)
    {
        Collider[] colliders = guidComponent.GetComponentsInChildren<Collider>();
        foreach (var collider in colliders)
        {
            ignoreColliders.Remove(collider);
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        IWaterInteract waterInteract = other.GetComponentElseParent<IWaterInteract>();
        if (waterInteract != null)
        {
            // This runs on every enter, not only the first, because each collider of the object
            // needs its own ignore pairs.
            foreach (var ignoreCollider in ignoreColliders)
            {
                Physics.IgnoreCollision(ignoreCollider, other);
            }
            // Example: a boat with two colliders enters; the first collider adds the boat with
            // count 1 and triggers the notification, and the second only raises the count to 2.
            if (waterInteracts.TryGetValue(waterInteract, out int count))
            {
                waterInteracts[waterInteract]++;
            }
            else
            {
                waterInteracts.Add(waterInteract, 1);
                waterInteract.OnEnteredWaterMask(this, other);
                // Wheel colliders are reached through the attached rigidbody rather than through
                // trigger events, so they are handled once, when the object first enters.
                if (other.attachedRigidbody)
                {
                    var wheelColliders = other.attachedRigidbody.GetComponentsInChildren<WheelCollider>();
                    for (int i = 0; i < wheelColliders.Length; i++)
                    {
                        var wheelCollider = wheelColliders[i];
                        foreach (var ignoreCollider in ignoreColliders)
                        {
                            Physics.IgnoreCollision(ignoreCollider, wheelCollider);
                        }
                    }
                }
            }

            if (objectColliders.TryGetValue(other, out count))
            {
                objectColliders[other]++;
            }
            else
            {
                objectColliders.Add(other, 1);
            }
        }
    }

    private void OnTriggerExit(Collider other)
    {
        IWaterInteract waterInteract = other.GetComponentElseParent<IWaterInteract>();
        if (waterInteract != null)
        {
            // An exit with no matching enter leaves both dictionaries unchanged.
            if(objectColliders.TryGetValue(other, out int count))
            {
                objectColliders[other]--;
                // When the last open enter for this collider closes, its collisions with the
                // ignore list are turned back on.
                if(objectColliders[other] <= 0)
                {
                    objectColliders.Remove(other);
                    foreach (var ignoreCollider in ignoreColliders)
                    {
                        Physics.IgnoreCollision(ignoreCollider, other, false);
                    }
                }
            }
            if (waterInteracts.TryGetValue(waterInteract, out int count2))
            {
                waterInteracts[waterInteract]--;

                // Continuing the boat example, the first exit leaves a count of 1, and only the
                // second restores the wheel collisions and sends OnExitedWaterMask.
                if (waterInteracts[waterInteract] <= 0)
                {
                    if (other.attachedRigidbody)
                    {
                        var wheelColliders = other.attachedRigidbody.GetComponentsInChildren<WheelCollider>();
                        for (int i = 0; i < wheelColliders.Length; i++)
                        {
                            var wheelCollider = wheelColliders[i];
                            foreach (var ignoreCollider in ignoreColliders)
                            {
                                Physics.IgnoreCollision(ignoreCollider, wheelCollider, false);
                            }
                        }
                    }
                    waterInteracts.Remove(waterInteract);
                    waterInteract.OnExitedWaterMask(this, other);
                }
            }
        }
    }

    /// <summary>
    /// Removes every child collider of the object regardless of its count, and it does not call
    /// OnExitedWaterMask.
    /// </summary>
    public void RemoveFromMask(IWaterInteract waterInteract)
    {
        cacheColliders.Clear();
        waterInteract.GetGameObject().GetComponentsInChildren<Collider>(cacheColliders);
        foreach (var collider in cacheColliders)
        {
            objectColliders?.Remove(collider);

            // The Unity bool check skips destroyed colliders, because Physics.IgnoreCollision
            // cannot be called on them.
            if(collider)
            {
                foreach (var ignoreCollider in ignoreColliders)
                {
                    if(ignoreCollider)
                    {
                        Physics.IgnoreCollision(collider, ignoreCollider, false);
                    }
                }
            }
        }
        waterInteracts?.Remove(waterInteract);
    }
}
