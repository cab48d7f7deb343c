/*
 * Clothing piece that reports Top as its selection type; everything else is inherited.
 */
using UnityEngine;

public class ClothingTop : ClothingPiece
{
    public override ClothingSelectionType GetClothingSelectionType()
    {
        return ClothingSelectionType.Top;
    }
}
