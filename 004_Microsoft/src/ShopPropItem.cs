/*
 * Plain data for one prop sold in the shop: its icon, cost, localized title and prop prefab, all
 * as public fields that callers read directly.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

[CreateAssetMenu(fileName = "ShopPropItem", menuName = "ScriptableObjects/Shop/Prop/ShopPropItem", order = 1)]
public class ShopPropItem : ScriptableObject
{
    [SerializeField]
    public Sprite iconSprite;

    [SerializeField]
    public int cost;

    [SerializeField]
    public LocalizedString propTitleLocalized;

    [SerializeField]
    public AssetReference propPrefabRef;
}
