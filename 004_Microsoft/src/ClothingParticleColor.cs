/*
 * Copies a ClothingPiece's primary colour to extra particle systems and renderers on the same
 * object. It subscribes to onClothesModified in Awake and applies the colour once straight away. A
 * ClothingPiece component must be present on the object.
 */
using UnityEngine;

public class ClothingParticleColor : MonoBehaviour
{
    [SerializeField]
    ParticleSystem[] particleSystems = null;
    [SerializeField]
    Renderer[] renderers = null;

    MaterialPropertyBlock propertyBlock;

    void Awake()
    {
        ClothingPiece clothingPiece = GetComponent<ClothingPiece>();

        clothingPiece.onClothesModified.AddCallback(OnClothesModified);
        OnClothesModified(clothingPiece);
    }

    void OnClothesModified(ClothingPiece clothingPiece)
    {
        Color color = clothingPiece.GetPrimaryColor();
        if (particleSystems != null)
        {
            foreach(var p in particleSystems)
            {
                ParticleSystem.MainModule main = p.main;
                main.startColor = color;
            }
        }
        // One block is created lazily and reused. Reading each renderer's block first keeps its
        // other values while only _ReplaceColor is replaced.
        if (propertyBlock == null)
            propertyBlock = new MaterialPropertyBlock();
        if (renderers != null)
        {
            foreach (var r in renderers)
            {
                r.GetPropertyBlock(propertyBlock);
                propertyBlock.SetColor("_ReplaceColor", color);
                r.SetPropertyBlock(propertyBlock);
            }
        }
    }
}
