/*
 * Clothing piece that reports Hat as its selection type; everything else is inherited.
 */
using UnityEngine;

public class ClothingHat : ClothingPiece
{
    public override ClothingSelectionType GetClothingSelectionType()
    {
        return ClothingSelectionType.Hat;
    }
}
