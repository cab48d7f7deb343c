/*
 * Lists the outfits sold in the shop, each as a prefab reference with a price, and reports its
 * selection type as Outfit to the shared catalog base.
 */
using UnityEngine;
using HawkNetworking;

[CreateAssetMenu(fileName = "ShopClothesOutfitCatalog", menuName = "ScriptableObjects/Shop/Clothes/ClothesOutfitCatalog", order = 1)]
public class ShopClothesOutfitCatalog : ShopClothesTypeCatalog
{
    [SerializeField, HawkReadOnly]
    private ClothingSelectionType clothingSelectionType = ClothingSelectionType.Outfit;

    [SerializeField]
    private ShopClothingItem[] clothingPieces = default;

    /// <summary>
    /// Runs each item's editor check whenever the asset is validated in the editor.
    /// </summary>
    private void OnValidate()
    {
        EditorCheckSerializedClothes(clothingPieces, typeof(ClothingOutfit));
    }

    public override ShopClothingItem[] GetClothingPieces()
    {
        return clothingPieces;
    }

    public override ClothingSelectionType GetClothingSelectionType()
    {
        return clothingSelectionType;
    }
}
