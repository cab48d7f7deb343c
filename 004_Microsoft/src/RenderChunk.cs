/*
 * Groups a set of renderers that are shown or hidden together. SetVisible skips the work when the
 * requested state matches the current one, unless forced. The serialized transform field hides the
 * inherited transform property within this class, and the override accessors read and write that
 * field.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class RenderChunk : MonoBehaviour
{
    [SerializeField] private Transform transform;

    private Renderer[] renderers;
    private bool bVisible;
    private Vector2Int chunkPosition;
    private bool bDestroyed;

    public void SetVisible(bool bVisible, bool bForce = false)
    {
        // bForce lets a caller apply a state even when the cached flag already matches it, for
        // example to hide a fresh chunk whose flag already starts false.
        if ((this.bVisible != bVisible) || bForce)
        {
            this.bVisible = bVisible;
            
            // Any exception from the loop is logged with this object as its context instead of
            // being thrown, so callers iterating many chunks keep going.
            try
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    renderers[i].enabled = bVisible;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError(ex.ToString(), gameObject);
            }
        }
    }

    public void SetOverrideTransform(Transform transform)
    {
        this.transform = transform;
    }

    public Transform GetOverrideTransform()
    {
        return transform;
    }

    public bool IsDestroyed()
    {
        return bDestroyed;
    }
}
