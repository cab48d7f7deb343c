/*
 * One clothing entry in a shop catalog, holding a prefab reference and a price.
 */
using UnityEngine.AddressableAssets;

[System.Serializable]
public class ShopClothingItem
{
    public AssetReference clothingPrefabReference;
    public int itemPrice;

    public void EditorCheck()
    {

    }
}
