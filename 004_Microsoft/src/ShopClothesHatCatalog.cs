/*
 * Lists the hats sold in the shop, each as a prefab reference with a price, and reports its
 * selection type as Hat to the shared catalog base.
 */
using UnityEngine;
using HawkNetworking;

[CreateAssetMenu(fileName = "ShopClothesHatCatalog", menuName = "ScriptableObjects/Shop/Clothes/ClothesHatCatalog", order = 1)]
public class ShopClothesHatCatalog : ShopClothesTypeCatalog
{
    [SerializeField, HawkReadOnly]
    private ClothingSelectionType clothingSelectionType = ClothingSelectionType.Hat;

    [SerializeField]
    private ShopClothingItem[] clothingPieces = default;

    /// <summary>
    /// Runs each item's editor check whenever the asset is validated in the editor.
    /// </summary>
    private void OnValidate()
    {
        EditorCheckSerializedClothes(clothingPieces, typeof(ClothingHat));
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
