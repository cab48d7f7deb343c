/*
 * Creates the render texture lazily on the first GetRenderTexture call, at the configured size
 * with a 16-bit depth buffer, and binds it to the camera at that moment. Later calls return the
 * same texture. OnDestroy unbinds it from the camera, releases it and destroys it.
 */
using UnityEngine;

/// <summary>
/// An off-screen character dressed in given clothes and a camera that renders it into its own
/// render texture, for showing the character in menus.
/// </summary>
public class CharacterUIRenderer : MonoBehaviour
{
    [SerializeField] private CharacterCustomize characterCustomize;
    [SerializeField] private Camera renderCamera;
    [SerializeField] private int textureWidth = 256;
    [SerializeField] private int textureHeight = 256;

    private RenderTexture renderTexture;

    private void Awake()
    {
        // Missing references fall back to the first matching component on this object or its
        // children.
        if (!characterCustomize)
        {
            characterCustomize = GetComponentInChildren<CharacterCustomize>();
        }
        if (!renderCamera)
        {
            renderCamera = GetComponentInChildren<Camera>();
        }
    }

    public void SetClothes(PlayerClothesData clothesData)
    {
        if (characterCustomize)
        {
            characterCustomize.SetClothesData(clothesData);
        }
    }

    public RenderTexture GetRenderTexture()
    {
        if (!renderTexture)
        {
            renderTexture = new RenderTexture(textureWidth, textureHeight, 16);
            // If the camera is missing when the texture is created, the texture is still returned,
            // but later calls will not bind it.
            if (renderCamera)
            {
                renderCamera.targetTexture = renderTexture;
            }
        }
        return renderTexture;
    }

    private void OnDestroy()
    {
        if (renderTexture)
        {
            // Unbinding first leaves the camera without a target instead of one that points at a
            // destroyed texture.
            if (renderCamera)
            {
                renderCamera.targetTexture = null;
            }
            renderTexture.Release();
            Destroy(renderTexture);
        }
    }
}
