/*
 * Relays collision enter and exit to inspector-assigned UnityEvents, passing itself and the
 * Collision data.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class CollisionUnityEvent : UnityEvent<CollisionEvent, Collision>
{
}

[DisallowMultipleComponent]
public class CollisionEvent : MonoBehaviour
{
	[SerializeField]
	public CollisionUnityEvent onCollisionEnter;

	[SerializeField]
	public CollisionUnityEvent onCollisionExit;

	private void OnCollisionEnter(Collision other)
	{
		onCollisionEnter?.Invoke(this, other);
	}

	private void OnCollisionExit(Collision other)
	{
		onCollisionExit?.Invoke(this, other);
	}
}
