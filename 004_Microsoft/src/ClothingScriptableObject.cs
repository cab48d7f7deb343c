/*
 * Groups clothing pieces into four per-category arrays set in the inspector, each tagged by its
 * attribute with the selection type its menu shows. GetClothingPieces maps a selection type to its
 * array. Unlock hands every non-null piece from each category to the unlocker. Contains checks
 * whether a reference's Guid matches a piece in the category named by its selection type.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Clothes", menuName = "ScriptableObjects/Data/Clothes", order = 1)]
public class ClothingScriptableObject : ScriptableObject
{
    [SerializeField]
    [ClothingPieceMenuAttribute(ClothingSelectionType.Hat)]
    private ClothingHat[] clothingHats;
    [SerializeField]
    [ClothingPieceMenuAttribute(ClothingSelectionType.Top)]
    private ClothingTop[] clothingTops;
    [SerializeField]
    [ClothingPieceMenuAttribute(ClothingSelectionType.Bottom)]
    private ClothingBottom[] clothingBottoms;
    [SerializeField]
    [ClothingPieceMenuAttribute(ClothingSelectionType.Outfit)]
    private ClothingOutfit[] clothingOutfits;

    public ClothingHat[] GetClothingHats() {
        return clothingHats;
    }

    public ClothingTop[] GetClothingTops() {
        return clothingTops;
    }

    public ClothingBottom[] GetClothingBottoms() {
        return clothingBottoms;
    }

    public ClothingOutfit[] GetClothingOutfits() {
        return clothingOutfits;
    }

    /// <summary>
    /// Array covariance lets each typed array be returned as ClothingPiece[]; any selection type
    /// outside these four returns null.
    /// </summary>
    public ClothingPiece[] GetClothingPieces(ClothingSelectionType selectionType) {
        switch (selectionType) {
            case ClothingSelectionType.Hat:
                return GetClothingHats();
            case ClothingSelectionType.Top:
                return GetClothingTops();
            case ClothingSelectionType.Bottom:
                return GetClothingBottoms();
            case ClothingSelectionType.Outfit:
                return GetClothingOutfits();
        }
        return null;
    }

    /// <summary>
    /// Walks hats, tops, bottoms and outfits in that order. It skips null arrays and entries that
    /// Unity's object bool check treats as missing.
    /// </summary>
    public void Unlock(PlayerControllerUnlocker unlocker) {
        if (null != clothingHats) {
            for (int i = 0; i < clothingHats.Length; i++) {
                if (clothingHats[i]) {
                    unlocker.UnlockClothing(this, clothingHats[i]);
                }
            }
        }

        if (null != clothingTops) {
            for (int i = 0; i < clothingTops.Length; i++) {
                if (clothingTops[i]) {
                    unlocker.UnlockClothing(this, clothingTops[i]);
                }
            }
        }

        if (null != clothingBottoms) {
            for (int i = 0; i < clothingBottoms.Length; i++) {
                if (clothingBottoms[i]) {
                    unlocker.UnlockClothing(this, clothingBottoms[i]);
                }
            }
        }

        if (null != clothingOutfits) {
            for (int i = 0; i < clothingOutfits.Length; i++) {
                if (clothingOutfits[i]) {
                    unlocker.UnlockClothing(this, clothingOutfits[i]);
                }
            }
        }
    }

    /// <summary>
    /// Searches only the category named by reference.selectionType, so that type must be one of the
    /// four categories, and a matching piece stored in another category's array is not found.
    /// </summary>
    public bool Contains(ClothingAssetReference reference) {

        var arr = GetClothingPieces(reference.selectionType);

        for (int i = 0; i < arr.Length; i++) {
            if (arr[i]) {
                if (arr[i].GetGuid() == reference.clothingGuid) {
                    return true;
                }
            }
        }

        return false;
    }

}
