/*
 * Inspector field attribute holding clothing selection types; the single-type constructor wraps
 * its argument in a one-element array.
 */
using UnityEngine;

public class ClothingPieceMenuAttribute : PropertyAttribute
{
    public ClothingSelectionType[] selectionTypes;
    public ClothingPieceMenuAttribute(params ClothingSelectionType[] selectionTypes)
    {
        this.selectionTypes = selectionTypes;
    }
    public ClothingPieceMenuAttribute(ClothingSelectionType selectionType)
    {
        this.selectionTypes = new ClothingSelectionType[] { selectionType };
    }
}
