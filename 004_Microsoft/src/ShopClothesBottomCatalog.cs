/*
 * Lists the bottoms sold in the shop, each as a prefab reference with a price, and reports its
 * selection type as Bottom to the shared catalog base.
 */
using UnityEngine;
using HawkNetworking;

[CreateAssetMenu(fileName = "ShopClothesBottomCatalog", menuName = "ScriptableObjects/Shop/Clothes/ClothesBottomCatalog", order = 1)]
public class ShopClothesBottomCatalog : ShopClothesTypeCatalog
{
    [SerializeField, HawkReadOnly]
    private ClothingSelectionType clothingSelectionType = ClothingSelectionType.Bottom;

    [SerializeField]
    private ShopClothingItem[] clothingPieces = default;

    /// <summary>
    /// Runs each item's editor check whenever the asset is validated in the editor.
    /// </summary>
    private void OnValidate()
    {
        EditorCheckSerializedClothes(clothingPieces, typeof(ClothingBottom));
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
