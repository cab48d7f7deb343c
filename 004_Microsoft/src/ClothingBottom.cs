/*
 * Clothing piece that reports Bottom as its selection type; everything else is inherited.
 */
using UnityEngine;

public class ClothingBottom : ClothingPiece
{
    public override ClothingSelectionType GetClothingSelectionType()
    {
        return ClothingSelectionType.Bottom;
    }
}
