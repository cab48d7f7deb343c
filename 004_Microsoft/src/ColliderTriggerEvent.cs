/*
 * Relays trigger enter and exit to inspector-assigned UnityEvents, passing itself and the other
 * collider; subclasses may override either handler.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class ColliderTriggerUnityEvent : UnityEvent<ColliderTriggerEvent, Collider>
{
}

[DisallowMultipleComponent]
public class ColliderTriggerEvent : MonoBehaviour
{
	[SerializeField]
	public ColliderTriggerUnityEvent onTriggerEnter;

	[SerializeField]
	public ColliderTriggerUnityEvent onTriggerExit;

	protected virtual void OnTriggerEnter(Collider other)
	{
		onTriggerEnter?.Invoke(this, other);
	}

	protected virtual void OnTriggerExit(Collider other)
	{
		onTriggerExit?.Invoke(this, other);
	}
}
