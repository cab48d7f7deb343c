/*
 * Clothing piece that reports Outfit as its selection type; everything else is inherited.
 */
using UnityEngine;

public class ClothingOutfit : ClothingPiece
{
    public override ClothingSelectionType GetClothingSelectionType()
    {
        return ClothingSelectionType.Outfit;
    }
}
