/*
 * In Awake, stops each collider on this GameObject, children excluded, from colliding with each
 * collider in ignoreColliders, skipping null entries.
 */
using UnityEngine;

public class IgnorePhysics : MonoBehaviour
{
    [SerializeField] 
    private Collider[] ignoreColliders;

    private void Awake()
    {
        var colliders = gameObject.GetComponents<Collider>();
        for (int i = 0; i < colliders.Length; i++)
        {
            for (int j = 0; j < ignoreColliders.Length; j++)
            {
                if (colliders[i] && ignoreColliders[j])
                {
                    Physics.IgnoreCollision(colliders[i], ignoreColliders[j]);
                }
            }
        }
    }
}
