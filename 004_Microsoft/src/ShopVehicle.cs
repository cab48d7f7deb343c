/*
 * Pairs each purchasable vehicle prefab with a price, and collects those entries into a catalog
 * asset that returns the whole array.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

[System.Serializable]
public class ShopVehicleItem
{
    public AssetReference vehiclePrefab;
    public int price;
}

[CreateAssetMenu(fileName = "VehiclesShopCatalog", menuName = "ScriptableObjects/Shop/VehiclesShopCatalog", order = 1)]

public class ShopVehiclesCatalog : ScriptableObject
{
    [SerializeField]
    ShopVehicleItem[] vehicles = default;

    public ShopVehicleItem[] GetPlayerVehicles()
    {
        return vehicles;
    }
}
