/*
 * Forwards this object's collisions to the Fence on it or on a parent, so child colliders can
 * break that fence.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class FenceCollision : MonoBehaviour
{
	private void OnCollisionEnter(Collision collision)
	{
		Fence fence = UnityExtensions.GetComponentElseParent<Fence>(gameObject);
		if (fence)
		{
			fence.OnFenceCollisionEnter(collision);
		}
	}
}
