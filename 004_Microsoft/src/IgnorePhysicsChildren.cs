/*
 * In Start, disables collisions between every pair of colliders in this object's hierarchy.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class IgnorePhysicsChildren : MonoBehaviour
{
	private void Start()
	{
		Collider[] colliders = GetComponentsInChildren<Collider>();
		
		for (int i = 0; i < colliders.Length; i++)
		{
			for (int j = 0; j < colliders.Length; j++)
			{
				Physics.IgnoreCollision(colliders[i], colliders[j]);			
			}
		}
	}
}
