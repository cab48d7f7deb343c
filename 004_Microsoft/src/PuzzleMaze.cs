/*
 * Stops physics collisions between every pair of colliders on this object and its children, set up
 * once in Awake.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class PuzzleMaze : MonoBehaviour
{
	private void Awake()
	{
		Collider[] componentsInChildren = GetComponentsInChildren<Collider>();
		foreach (Collider collider in componentsInChildren)
		{
			foreach (Collider collider2 in componentsInChildren)
			{
				Physics.IgnoreCollision(collider, collider2);
			}
		}
	}
}
