/*
 * Describes a pet for sale: its prefab reference, a cost that defaults to 1000, and a localized
 * description.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

[CreateAssetMenu(fileName = "ShopPetData", menuName = "ScriptableObjects/Shop/ShopPetData", order = 1)]
public class ShopPetData : ScriptableObject
{
    [SerializeField]
    private AssetReference petReferencePrefab;

    [SerializeField]
    private int cost = 1000;

    [SerializeField]
    private LocalizedString descriptionLocalized;

    public AssetReference GetPetPrefab()
    {
        return petReferencePrefab;
    }

    public int GetCost()
    {
        return cost;
    }

    /// <summary>
    /// Falls back to the literal "Unknown" when no localized description is set, so no empty entry
    /// is looked up.
    /// </summary>
    public string GetDescription()
    {
        if (!descriptionLocalized.IsEmpty)
        {
            return descriptionLocalized.GetLocalizedString();
        }
        return "Unknown";
    }
}
