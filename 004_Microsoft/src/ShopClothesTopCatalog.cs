/*
 * Lists the tops sold in the shop, each as a prefab reference with a price, and reports its
 * selection type as Top to the shared catalog base.
 */
using UnityEngine;
using HawkNetworking;

[CreateAssetMenu(fileName = "ShopClothesTopCatalog", menuName = "ScriptableObjects/Shop/Clothes/ClothesTopCatalog", order = 1)]
public class ShopClothesTopCatalog : ShopClothesTypeCatalog
{
    [SerializeField, HawkReadOnly]
    private ClothingSelectionType clothingSelectionType = ClothingSelectionType.Top;

    [SerializeField]
    private ShopClothingItem[] clothingPieces = default;

    /// <summary>
    /// Runs each item's editor check whenever the asset is validated in the editor.
    /// </summary>
    private void OnValidate()
    {
        EditorCheckSerializedClothes(clothingPieces, typeof(ClothingTop));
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
