/*
 * On Awake, strips mesh renderers and solid colliders from this hierarchy and destroys the
 * GameObjects that carry NavigationDestroy.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class NavigationParent : MonoBehaviour
{
    private void Awake()
    {
        var meshRenderers = GetComponentsInChildren<MeshRenderer>();
        foreach (var meshRenderer in meshRenderers)
        {
            Destroy(meshRenderer);
        }

        // Only active objects are found by these lookups, and trigger colliders are kept.
        var colliders = GetComponentsInChildren<Collider>();
        foreach (var col in colliders)
        {
            if (!col.isTrigger)
            {
                Destroy(col);
            }
        }

        var navigationDestroys = GetComponentsInChildren<NavigationDestroy>();
        foreach (var navigationDestroy in navigationDestroys)
        {
            Destroy(navigationDestroy.gameObject);
        }
    }
}
