using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Draws the image only where the stencil value differs from the reference, cutting a mask's shape
/// out of it.
/// </summary>
public class UIRawImageCutoutMask : RawImage
{
    private Material cutoutMaterial;
    private Material cutoutBaseMaterial;

    public override Material materialForRendering
    {
        get
        {
            // The copy with the changed stencil comparison is built again only when the base
            // material changes, and the old copy is destroyed.
            Material baseMaterial = base.materialForRendering;
            if (!cutoutMaterial || cutoutBaseMaterial != baseMaterial)
            {
                if (cutoutMaterial)
                {
                    Destroy(cutoutMaterial);
                }
                cutoutMaterial = new Material(baseMaterial);
                cutoutMaterial.SetInt("_StencilComp", (int)UnityEngine.Rendering.CompareFunction.NotEqual);
                cutoutBaseMaterial = baseMaterial;
            }
            return cutoutMaterial;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (cutoutMaterial)
        {
            Destroy(cutoutMaterial);
        }
    }
}
