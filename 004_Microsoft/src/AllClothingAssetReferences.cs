/*
 * Indexes a serialized array of clothing asset references. The first call to any lookup or runtime
 * registration runs Bake, which builds three lookups: by parsed clothing Guid, by the prefab's
 * addressable reference guid, and by selection type. Runtime clothing pieces can be added and
 * removed later. They pass through the same BakeClothingReference checks as serialized entries and
 * are tracked in a separate dictionary keyed by piece so they can be unbaked.
 * GetAllClothingReferences without a type returns only the serialized array, so runtime
 * registrations show up only in the keyed and per-type lookups.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(fileName = "AllClothingAssetReferences", menuName = "ScriptableObjects/Data/AllClothingAssetReferences", order = 1)]
public class AllClothingAssetReferences : ScriptableObject {
    [SerializeField]
    private ClothingAssetReference[] clothings;

    /// <summary>
    /// Returned in place of null when a selection type has no entries; every caller and every asset
    /// of this class receives this one shared list instance.
    /// </summary>
    static private List<ClothingAssetReference> Empty = new List<ClothingAssetReference>(0);

    /// <summary>
    /// Stays null until Bake runs, and Bake uses its null state to decide whether the lookups still
    /// need building.
    /// </summary>
    private Dictionary<Guid, ClothingAssetReference> clothingDicByClothingGuid = null;
    private Dictionary<string, ClothingAssetReference> clothingDicByAssetReference = null;
    private Dictionary<ClothingSelectionType, List<ClothingAssetReference>> clothingDicSelection = null;
    
    /// <summary>
    /// Maps each accepted runtime piece to the wrapper created for it, so UnregisterRuntimeClothing
    /// can find the exact object to take out of the lookups.
    /// </summary>
    private Dictionary<ClothingPiece, ClothingAssetReference> runtimeRegisterDic;

    /// <summary>
    /// Builds the lookups once; later calls return at once. Entries are baked in array order, so
    /// when two share a prefab guid or clothing Guid the earlier one is kept and the later one is
    /// logged and skipped.
    /// </summary>
    private void Bake() {
        if (null != clothingDicByClothingGuid) {
            return;
        }
        
        clothingDicByClothingGuid = new Dictionary<Guid, ClothingAssetReference>(clothings.Length);
        clothingDicByAssetReference = new Dictionary<string, ClothingAssetReference>(clothings.Length);
        clothingDicSelection = new Dictionary<ClothingSelectionType, List<ClothingAssetReference>>(4);
     
        foreach (ClothingAssetReference clothing in clothings) {
            BakeClothingReference(clothing);
        }
    }

    private void OnValidate() {
        
    }

    /// <summary>
    /// Returns whether the reference was accepted. It rejects null entries, invalid prefab
    /// references and duplicate prefab or clothing guids. Each rejection happens before anything is
    /// inserted, so a rejected entry leaves no partial state. A clothingGuidStr that fails to parse
    /// is not a rejection: the entry still joins the selection and prefab lookups but cannot be
    /// found by Guid.
    /// </summary>
    private bool BakeClothingReference(ClothingAssetReference clothingAssetReference) {
        if (null == clothingAssetReference) {
            return false;
        }

        if (!clothingAssetReference.clothingPrefab.IsValid()) {
            return false;
        }

        string prefabRefGuid = clothingAssetReference.clothingPrefab.GetReferenceGuid();
        if (!string.IsNullOrEmpty(prefabRefGuid) && clothingDicByAssetReference.ContainsKey(prefabRefGuid)) {
            Debug.LogError("Failed to bake clothing because there is already a clothing with the same prefab reference" + prefabRefGuid);
            return false;
        }
        
        if (Guid.TryParse(clothingAssetReference.clothingGuidStr, out var guid)) {
            if (clothingDicByClothingGuid.ContainsKey(guid)) {
                Debug.LogError("Failed to bake clothing because there is already a clothing with the same key" + guid.ToString());
                return false;
            }
            else {
                clothingDicByClothingGuid.Add(guid, clothingAssetReference);
            }
        }
        
        // A type's list is created the first time an entry of that type is baked.
        if (clothingDicSelection.TryGetValue(clothingAssetReference.selectionType, out List<ClothingAssetReference> listByType)) {
            listByType.Add(clothingAssetReference);
        }
        else {
            listByType = new List<ClothingAssetReference>();
            listByType.Add(clothingAssetReference);
            clothingDicSelection.Add(clothingAssetReference.selectionType, listByType);
        }
        
        // Entries sharing a prefab reference guid were rejected above, so Add cannot throw here.
        if (!string.IsNullOrEmpty(prefabRefGuid)) {
            clothingDicByAssetReference.Add(prefabRefGuid, clothingAssetReference);
        }

        return true;
    }

    /// <summary>
    /// Removes the reference from the Guid lookup by its clothingGuid field, from its selection
    /// type's list and from the prefab lookup; removing an absent key or item does nothing.
    /// </summary>
    private void UnbakeClothing(ClothingAssetReference clothingAssetReference) {
        clothingDicByClothingGuid.Remove(clothingAssetReference.clothingGuid);

        if (clothingDicSelection.TryGetValue(clothingAssetReference.selectionType, out var listByType)) {
            listByType.Remove(clothingAssetReference);
        }
        
        if (!string.IsNullOrEmpty(clothingAssetReference.clothingPrefab.GetReferenceGuid())) {
            clothingDicByAssetReference.Remove(clothingAssetReference.clothingPrefab.GetReferenceGuid());
        }
    }
    
    /// <summary>
    /// Bakes first so the serialized entries are indexed before the runtime one. If the wrapper is
    /// rejected, the piece is not recorded, and a later unregister for it does nothing.
    /// </summary>
    public void RegisterRuntimeClothing(ClothingPiece clothingPiece) {
        Bake();
        
        ClothingAssetReference clothingAssetReference = new ClothingAssetReference(clothingPiece);
        if (null == runtimeRegisterDic) {
            runtimeRegisterDic = new Dictionary<ClothingPiece, ClothingAssetReference>();
        }

        if (BakeClothingReference(clothingAssetReference)) {
            runtimeRegisterDic.Add(clothingPiece, clothingAssetReference);
        }
    }

    /// <summary>
    /// Only pieces that were accepted at registration are unbaked; unknown pieces are ignored.
    /// </summary>
    public void UnregisterRuntimeClothing(ClothingPiece clothingPiece) {
        Bake();
        if (null != runtimeRegisterDic && runtimeRegisterDic.TryGetValue(clothingPiece, out var clothingAssetReference)) {
            runtimeRegisterDic.Remove(clothingPiece);
            UnbakeClothing(clothingAssetReference);
        }
    }
    
    
    /// <summary>
    /// Matches the given reference's AssetGUID against the GetReferenceGuid values stored at bake
    /// time; returns null when no entry matches.
    /// </summary>
    public ClothingAssetReference GetClothing(AssetReference clothingPrefab) {
        Bake();
        if (clothingDicByAssetReference.TryGetValue(clothingPrefab.AssetGUID, out ClothingAssetReference clothingAssetReference)) {
            return clothingAssetReference;
        }
        return null;
    }
    
    /// <summary>
    /// A string that does not parse as a Guid returns null without baking.
    /// </summary>
    public ClothingAssetReference GetClothing(string clothingGuid) {
        if (Guid.TryParse(clothingGuid, out Guid guid)) {
            return GetClothing(guid);
        }
        return null;
    }

    public ClothingAssetReference GetClothing(Guid clothingGuid) {
        Bake();
        if (clothingDicByClothingGuid.TryGetValue(clothingGuid, out var clothingAssetReference)) {
            return clothingAssetReference;
        }
        return null;
    }

    /// <summary>
    /// True when the Guid lookup has an entry, which includes accepted runtime registrations.
    /// </summary>
    public bool IsRegistered(string clothingGuid) {
        return null != GetClothing(clothingGuid);
    }

    public bool IsRegistered(Guid clothingGuid) {
        return null != GetClothing(clothingGuid);
    }

    /// <summary>
    /// Returns the serialized array itself, without runtime registrations.
    /// </summary>
    public ClothingAssetReference[] GetAllClothingReferences() {
        return clothings;
    }

    /// <summary>
    /// The returned list is the live per-type list that registration and unregistration modify.
    /// </summary>
    public List<ClothingAssetReference> GetAllClothingReferences(ClothingSelectionType clothingSelectionType) {
        Bake();
        if (clothingDicSelection.TryGetValue(clothingSelectionType, out var refs)) {
            return refs;
        }
        return Empty;
    }
}
