/*
 * Makes its collider a trigger and keeps a list of colliders inside it, raising UnityEvents on
 * enter and exit. Colliders on this object or its ancestors are ignored. HasCollision prunes
 * destroyed colliders before counting.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class ColliderTriggerDetectionUnityEvent : UnityEvent<ColliderTriggerDetection, Collider>
{
}

[RequireComponent(typeof(Collider))]
public class ColliderTriggerDetection : MonoBehaviour
{
	[SerializeField]
	public ColliderTriggerDetectionUnityEvent onTriggerEnter;

	[SerializeField]
	public ColliderTriggerDetectionUnityEvent onTriggerExit;

	private List<Collider> collision = new List<Collider>();

	private void Awake()
	{
		Collider component = GetComponent<Collider>();
		if (component)
		{
			component.isTrigger = true;
		}
	}

	private void OnTriggerEnter(Collider other)
	{
		// IsChildOf is true when other is this transform or an ancestor of it.
		if (!transform.IsChildOf(other.transform))
		{
			collision.Add(other);
			onTriggerEnter?.Invoke(this, other);
		}
	}

	private void OnTriggerExit(Collider other)
	{
		if (!transform.IsChildOf(other.transform))
		{
			collision.Remove(other);
			onTriggerExit?.Invoke(this, other);
		}
	}

	public bool HasCollision()
	{
		collision.RemoveAll((Collider x) => !x);
		return collision.Count > 0;
	}

	public List<Collider> GetOverlappingColliders()
	{
		// Returns the live list, which is only pruned of destroyed colliders when HasCollision
		// runs.
		return collision;
	}
}
