/*
 * Passes the forward direction of a chosen transform to this object's renderer as the shader
 * vector _View, both in the editor and in play. It runs on Awake and whenever inspector values
 * change, not when the view transform later rotates.
 */
using UnityEngine;

[ExecuteInEditMode]
[ExecuteAlways]
[DisallowMultipleComponent]
public class WobblyCubeMap : MonoBehaviour
{
    [SerializeField] private Transform viewTransform = default;
    private MaterialPropertyBlock propertyBlock;

    private void Awake()
    {
        ApplyView();
    }

    private void OnValidate()
    {
        ApplyView();
    }

    private void ApplyView()
    {
        if (viewTransform)
        {
            Renderer renderer = GetComponent<Renderer>();

            if (propertyBlock == null)
            {
                propertyBlock = new MaterialPropertyBlock();
            }

            // Reading the existing block first keeps other per-renderer properties already set on
            // it.
            renderer.GetPropertyBlock(propertyBlock);
            propertyBlock.SetVector("_View", viewTransform.forward);
            renderer.SetPropertyBlock(propertyBlock);
        }
    }
}
