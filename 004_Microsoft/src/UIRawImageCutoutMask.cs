using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Draws the image only where the stencil value differs from the reference, cutting a mask's shape
/// out of it.
/// </summary>
public class UIRawImageCutoutMask : RawImage
{
    public override Material materialForRendering
    {
        get
        {
            // Each read of the property builds a new Material copy with the changed stencil
            // comparison.
            Material material = new Material(base.materialForRendering);
            material.SetInt("_StencilComp", (int)UnityEngine.Rendering.CompareFunction.NotEqual);
            return material;
        }
    }
}
