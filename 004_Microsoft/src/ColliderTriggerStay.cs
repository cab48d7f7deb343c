/*
 * Tracks non-trigger colliders on allowed layers inside its trigger and raises enter, exit and
 * per-physics-step stay callbacks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
public class ColliderTriggerStay : MonoBehaviour
{
	[SerializeField]
	private LayerMask allowMask = int.MaxValue;

	public Action<ColliderTriggerStay, Collider> onTriggerEnter;

	public Action<ColliderTriggerStay, Collider> onTriggerExit;

	public Action<ColliderTriggerStay, Collider> onTriggerStay;

	private List<Collider> colliders = new List<Collider>();

	private void FixedUpdate()
	{
		if (onTriggerStay == null)
		{
			return;
		}
		// Walks backwards so RemoveAt on destroyed colliders doesn't skip entries.
		for (int i = colliders.Count - 1; i >= 0; i--)
		{
			if (colliders[i])
			{
				onTriggerStay(this, colliders[i]);
			}
			else
			{
				colliders.RemoveAt(i);
			}
		}
	}

	private void OnTriggerEnter(Collider other)
	{
		// Layer 8, for example, tests bit 1<<8 = 256 against the mask.
		if ((1 << other.gameObject.layer & allowMask) != 0 && !other.isTrigger)
		{
			colliders.Add(other);
			onTriggerEnter?.Invoke(this, other);
		}
	}

	private void OnTriggerExit(Collider other)
	{
		if ((1 << other.gameObject.layer & allowMask) != 0 && !other.isTrigger)
		{
			colliders.Remove(other);
			onTriggerExit?.Invoke(this, other);
		}
	}
}
