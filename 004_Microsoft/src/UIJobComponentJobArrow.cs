/*
 * Shows the camera arrow's render texture in a raw image.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIJobComponentJobArrow : UIPlayerBasedElement
{
    [SerializeField]
    RawImage arrowImage = null;

    protected override void Awake()
    {
        base.Awake();
        // The texture is hooked up only once, in Awake; if CameraArrow.Instance does not exist
        // yet, the texture stays unset.
        if (arrowImage && CameraArrow.Instance)
        {
            arrowImage.texture = CameraArrow.Instance.GetRenderTexture();
        }
    }
}
