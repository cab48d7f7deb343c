/*
 * Lists the prop items for one shop category, each as an addressable reference, together with a
 * reference to the category's sprite.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(fileName = "ShopPropCatalog", menuName = "ScriptableObjects/Shop/Prop/ShopPropCatalog", order = 1)]
public class ShopPropCatalog : ScriptableObject
{
    [SerializeField]
    AssetReferenceSprite catalogSpriteReference;

    [SerializeField]
    AssetReferenceT<ShopPropItem>[] propItemRefs;

    public AssetReferenceT<ShopPropItem>[] GetPropItems()
    {
        return propItemRefs;
    }

    /// <summary>
    /// Matches by asset GUID, so a different reference object that points at the same asset still
    /// matches. Returns -1 when nothing matches.
    /// </summary>
    public int GetPropItemIndex(AssetReferenceT<ShopPropItem> propItem)
    {
        return Array.FindIndex(propItemRefs, x => x.AssetGUID == propItem.AssetGUID);
    }

    public AssetReferenceSprite GetCatalogSpriteReference()
    {
        return catalogSpriteReference;
    }
}
