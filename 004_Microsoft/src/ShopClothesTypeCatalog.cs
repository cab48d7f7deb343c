/*
 * Base for one clothing category of the shop. Subclasses supply the item array and the category.
 * The base adds a length, a lookup by clothing guid, an indexer and an editor check, and all of
 * them read through GetClothingPieces.
 */
using UnityEngine;

public abstract class ShopClothesTypeCatalog : ScriptableObject
{
    public abstract ClothingSelectionType GetClothingSelectionType();

    public abstract ShopClothingItem[] GetClothingPieces();

    /// <summary>
    /// Treats an unset item array as empty and returns 0.
    /// </summary>
    public int GetCatalogLength()
    {
        ShopClothingItem[] pieces = GetClothingPieces();
        if(pieces != null)
        {
            return pieces.Length;
        }
        return 0;
    }

    /// <summary>
    /// Resolves each item's prefab through the clothing manager and compares guid strings,
    /// returning the index of the first match. Example: for items A, B and C and a reference to B,
    /// catalogIndex is 1. With no match, catalogIndex stays -1.
    /// </summary>
    public bool IsInCatalog(ClothingAssetReference clothingReference, out int catalogIndex)
    {
        catalogIndex = -1;

        ShopClothingItem[] pieces = GetClothingPieces();
        if (pieces != null)
        {
            for(int i = 0; i < pieces.Length; i++)
            {
                if(ClothingManager.Instance.GetClothingReference(pieces[i].clothingPrefabReference).clothingGuidStr == clothingReference.clothingGuidStr)
                {
                    catalogIndex = i;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns null when there is no item array; an index outside the array throws.
    /// </summary>
    public ShopClothingItem this[int index]
    {
        get
        {
            ShopClothingItem[] pieces = GetClothingPieces();
            if (pieces != null)
            {
                return pieces[index];
            }
            return null;
        }
    }

    protected void EditorCheckSerializedClothes(ShopClothingItem[] clothing, System.Type type)
    {
        for(int i = 0; i < clothing.Length; i++)
        {
            clothing[i].EditorCheck();
        }
    }
}
