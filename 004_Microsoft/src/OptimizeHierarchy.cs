/*
 * Detaches every child to the scene root and then removes this component, from a PerFrameManager
 * callback.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class OptimizeHierarchy : MonoBehaviour
{
    private void Awake()
    {
        PerFrameManager.Run(() =>
        {
            if (this && gameObject)
            {
                for (int i = transform.childCount - 1; i >= 0; i--)
                {
                    // Uses index 0 on each pass because every detach shifts the remaining children
                    // down; three children take three passes.
                    transform.GetChild(0).parent = null;
                }
                GameObject.Destroy(this);
            }
        });
    }
}
