/*
 * Keeps an inspector-set list of clothing prefab references. On first use it resolves each one
 * through the ClothingManager singleton, then indexes the prefabs by clothing Guid and the
 * resolved references by selection type. Every lookup and random pick calls Bake first, so
 * ClothingManager must already resolve these prefabs at that moment. Prefabs that fail to resolve
 * then stay out of the cached lookups for as long as the lookups exist.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(fileName = "ClothesAssetReference", menuName = "ScriptableObjects/Data/ClothesAssetReference", order = 1)]
public class ClothingAssetReferenceScriptableObject : ScriptableObject {
    [SerializeField]
    private AssetReference[] clothingPrefabs;

    private Dictionary<Guid, AssetReference> clothingPrefabsDic = null;
    private Dictionary<ClothingSelectionType, List<ClothingAssetReference>> clothingPrefabsDicSel;

    /// <summary>
    /// Prefabs that resolve to null are skipped. The first prefab for a given clothing Guid wins,
    /// and later ones are added to neither lookup, so each type list holds distinct Guids.
    /// </summary>
    private void Bake() {
        if (null == clothingPrefabsDic) {
            clothingPrefabsDic = new Dictionary<Guid, AssetReference>();
            clothingPrefabsDicSel = new Dictionary<ClothingSelectionType, List<ClothingAssetReference>>();
            for (int i = 0; i < clothingPrefabs.Length; i++) {
                var clothingReference = UnitySingleton<ClothingManager>.Instance.GetClothingReference(clothingPrefabs[i]);
                if (null != clothingReference) {
                    if (!clothingPrefabsDic.ContainsKey(clothingReference.clothingGuid)) {
                        clothingPrefabsDic.Add(clothingReference.clothingGuid, clothingPrefabs[i]);
                        if (clothingPrefabsDicSel.TryGetValue(clothingReference.selectionType, out var list)) {
                            list.Add(clothingReference);
                        } else {
                            clothingPrefabsDicSel[clothingReference.selectionType] = new List<ClothingAssetReference>() { clothingReference };
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The integer Range excludes its upper bound, so the index runs over 0..Count-1; with three
    /// entries it picks 0, 1 or 2.
    /// </summary>
    public ClothingAssetReference GetRandomClothing(ClothingSelectionType selectionType) {
        Bake();
        if (clothingPrefabsDicSel.TryGetValue(selectionType, out var list)) {
            if (list.Count > 0) {
                return list[UnityEngine.Random.Range(0, list.Count)];
            }
        }
        return null;
    }

    public AssetReference GetClothing(string clothingGuid) {
        Bake();
        if (Guid.TryParse(clothingGuid, out Guid guid)) {
            if (clothingPrefabsDic.TryGetValue(guid, out var assetReference)) {
                return assetReference;
            }
        }
        return null;
    }

    public AssetReference GetClothing(Guid clothingGuid) {
        Bake();
        if (clothingPrefabsDic.TryGetValue(clothingGuid, out var assetReference)) {
            return assetReference;
        }
        return null;
    }

    /// <summary>
    /// Returns the serialized array itself, including prefabs that never resolved.
    /// </summary>
    public AssetReference[] GetClothing() {
        return clothingPrefabs;
    }
}
