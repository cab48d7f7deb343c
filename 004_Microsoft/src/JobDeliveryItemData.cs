/*
 * Points a deliverable item at its addressable prefab and sprite, and reports whether the prefab
 * reference has a usable key.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(fileName = "JobDeliveryItemData", menuName = "ScriptableObjects/Job/JobDeliveryItemData", order = 1)]
public class JobDeliveryItemData : ScriptableObject {
    [SerializeField]
    private AssetReferenceT<Sprite> deliveryItemSpriteReference;
    [SerializeField]
    private AssetReference deliveryItemAssetReferencePrefab;

    
    public AssetReference GetDeliveryItemPrefab()
    {
        return deliveryItemAssetReferencePrefab;
    }

    public AssetReferenceT<Sprite> GetDeliveryItemSprite()
    {
        return deliveryItemSpriteReference;
    }

    /// <summary>
    /// Only the prefab reference is checked here, so the sprite reference may still be unset.
    /// </summary>
    public bool IsValid()
    {
        return deliveryItemAssetReferencePrefab != null && deliveryItemAssetReferencePrefab.RuntimeKeyIsValid();
    }
}
