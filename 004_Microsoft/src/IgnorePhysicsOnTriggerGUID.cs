/*
 * Lets colliders carrying an IWaterInteract component pass through the colliders of objects
 * selected by GUID while they overlap this trigger. The GUID strings select GUIDComponents from
 * GUIDComponentManager. Awake collects colliders of those already registered, and OnEnable
 * subscribes to assignment and unassignment so later objects are added to or removed from
 * ignoreColliders. OnTriggerEnter and OnTriggerExit count each water-interacting collider, turning
 * off its collisions with the ignore list on entry and back on when its last overlap ends.
 */
using System.Collections.Generic;
using UnityEngine;

public class IgnorePhysicsOnTriggerGUID : MonoBehaviour
{
    [SerializeField]
    private string[] objectGUIDsToIgnoreOnTrigger;

    private List<Collider> ignoreColliders = new List<Collider>();
	/// <summary>
	/// Water-interacting colliders currently inside, each with the number of enter events not yet
	/// matched by an exit.
	/// </summary>
	private Dictionary<Collider, int> objectColliders = new Dictionary<Collider, int>();


    private void Awake()
    {
        if (objectGUIDsToIgnoreOnTrigger != null)
        {
            foreach (string objectGUID in objectGUIDsToIgnoreOnTrigger)
            {
                // new System.Guid throws FormatException on a malformed string, so each entry must
                // be a valid GUID.
                System.Guid id = new System.Guid(objectGUID);

                List<GUIDComponent> objectsWithGUID = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(id);
                if (objectsWithGUID != null)
                {
                    foreach (GUIDComponent objectWithGUID in objectsWithGUID)
                    {
                        if (objectWithGUID)
                        {
                            AddColliders(objectWithGUID);
                        }
                    }
                }
            }
        }
    }

    private void OnEnable()
    {
        if (objectGUIDsToIgnoreOnTrigger != null)
        {
            foreach (string objectGUID in objectGUIDsToIgnoreOnTrigger)
            {
                System.Guid id = new System.Guid(objectGUID);

                UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(id, AddColliders);
                UnitySingleton<GUIDComponentManager>.Instance.AddUnassignedCallback(id, RemoveColliders);
            }
        }
    }

    private void OnDisable()
    {
        if (objectGUIDsToIgnoreOnTrigger != null)
        {
            foreach (string objectGUID in objectGUIDsToIgnoreOnTrigger)
            {
                System.Guid id = new System.Guid(objectGUID);

                UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(id, AddColliders);
                UnitySingleton<GUIDComponentManager>.Instance.RemoveUnassignedCallback(id, RemoveColliders);
            }
        }
    }

    private void AddColliders(GUIDComponent guidComponent)
    {
        // Colliders of an object assigned while something is already inside are ignored against
        // those colliders at once, not only on the next enter.
        Collider[] childColliders = guidComponent.GetComponentsInChildren<Collider>();
        
        // Add all the colliders to ignore
        foreach (Collider childCollider in childColliders)
        {
            foreach(var item in objectColliders)
            {
                Physics.IgnoreCollision(childCollider, item.Key, true);
            }
        }

        ignoreColliders.AddRange(childColliders);
    }

	private void RemoveColliders(GUIDComponent guidComponent)
	{
        // Only drops the colliders from the list; pairs already set to ignore are not reset here.
        Collider[] childColliders = guidComponent.GetComponentsInChildren<Collider>();

        foreach (Collider childCollider in childColliders)
        {
            ignoreColliders.Remove(childCollider);
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.GetComponentElseParent<IWaterInteract>() != null)
        {
            foreach (Collider ignoreCollider in ignoreColliders)
            {
                Physics.IgnoreCollision(ignoreCollider, other, true);
            }

			// Counting means a collider that entered several times needs as many exits before its
			// collisions return.
			if (objectColliders.ContainsKey(other))
            {
                objectColliders[other] = objectColliders[other] + 1;
            }
            else
            {
				objectColliders.Add(other, 1);
			}
		}
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.GetComponentElseParent<IWaterInteract>() != null)
        {
			if (objectColliders.TryGetValue(other, out var refCount))
			{
				refCount = objectColliders[other] - 1;
				objectColliders[other] = refCount;

                // Collisions are restored only when the count reaches zero.
                if (refCount <= 0)
                {
					objectColliders.Remove(other);

					foreach (Collider ignoreCollider in ignoreColliders)
					{
						Physics.IgnoreCollision(ignoreCollider, other, false);
					}
				}
			}
		}
    }
}
