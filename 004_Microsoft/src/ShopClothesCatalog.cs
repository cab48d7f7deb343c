/*
 * Groups the hat, top, bottom and outfit catalogs for the clothes shop. The getters hand out each
 * catalog, and the Has methods tell a caller whether a category has anything to show.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ShopClothesCatalog", menuName = "ScriptableObjects/Shop/ClothesCatalog", order = 1)]
public class ShopClothesCatalog : ScriptableObject
{
    [SerializeField]
    private ShopClothesHatCatalog hatCatalog;

    [SerializeField]
    private ShopClothesTopCatalog topCatalog;

    [SerializeField]
    private ShopClothesBottomCatalog bottomCatalog;

    [SerializeField]
    private ShopClothesOutfitCatalog outfitCatalog;

    /// <summary>
    /// The hat and top getters return the shared base type, while the bottom and outfit getters
    /// return their concrete types.
    /// </summary>
    public ShopClothesTypeCatalog GetHatCatalog()
    {
        return hatCatalog;
    }

    public ShopClothesTypeCatalog GetTopCatalog()
    {
        return topCatalog;
    }

    public ShopClothesBottomCatalog GetBottomCatalog()
    {
        return bottomCatalog;
    }

    public ShopClothesOutfitCatalog GetOutfitCatalog()
    {
        return outfitCatalog;
    }

    /// <summary>
    /// True only when the catalog is assigned and lists at least one item. An unassigned catalog or
    /// a null item array gives false.
    /// </summary>
    public bool HasHats()
    {
        return hatCatalog != null && hatCatalog.GetCatalogLength() > 0;
    }

    public bool HasTops()
    {
        return topCatalog != null && topCatalog.GetCatalogLength() > 0;
    }

    public bool HasBottoms()
    {
        return bottomCatalog != null && bottomCatalog.GetCatalogLength() > 0;
    }

    public bool HasOutfits()
    {
        return outfitCatalog != null && outfitCatalog.GetCatalogLength() > 0;
    }
}
