using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

/// <summary>
/// Registry of every clothing piece the game knows: the loaded clothing references are set into
/// it and looked up from it by prefab, piece or guid; it also answers who is wearing what.
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, false, "", false, true)]
public class ClothingManager : UnitySingleton<ClothingManager>
{
    private AllClothingAssetReferences allClothingReferences;

    private static readonly List<ClothingAssetReference> Empty = new List<ClothingAssetReference>(0);

    /// <summary>
    /// Takes the loaded group of all clothing references as the registry's contents.
    /// </summary>
    public void Set(AllClothingAssetReferences allClothingReferences)
    {
        this.allClothingReferences = allClothingReferences;
    }

    public ClothingAssetReference GetClothingReference(AssetReference clothingPrefab)
    {
        if (!allClothingReferences || clothingPrefab == null)
        {
            return null;
        }
        return allClothingReferences.GetClothing(clothingPrefab);
    }

    public ClothingAssetReference GetClothingReference(ClothingPiece clothingPiece)
    {
        if (!clothingPiece)
        {
            return null;
        }
        return GetClothingReference(clothingPiece.GetGuid());
    }

    public ClothingAssetReference GetClothingReference(Guid clothingGuid)
    {
        if (!allClothingReferences)
        {
            return null;
        }
        return allClothingReferences.GetClothing(clothingGuid);
    }

    public bool IsRegistered(Guid clothingGuid)
    {
        return allClothingReferences && allClothingReferences.IsRegistered(clothingGuid);
    }

    public List<ClothingAssetReference> GetAllClothingReferences(ClothingSelectionType selectionType)
    {
        if (!allClothingReferences)
        {
            return Empty;
        }
        return allClothingReferences.GetAllClothingReferences(selectionType);
    }

    /// <summary>
    /// A random registered piece of the given type, or null when none is registered.
    /// </summary>
    public ClothingAssetReference GetRandomClothingReference(ClothingSelectionType selectionType)
    {
        List<ClothingAssetReference> references = GetAllClothingReferences(selectionType);
        if (references.Count == 0)
        {
            return null;
        }
        return references[UnityEngine.Random.Range(0, references.Count)];
    }

    /// <summary>
    /// A random piece of the given type out of the clothes data, or null when it has none.
    /// </summary>
    public ClothingPiece GetRandomClothing(ClothingSelectionType selectionType, ClothingScriptableObject clothesData)
    {
        ClothingPiece[] pieces = clothesData ? clothesData.GetClothingPieces(selectionType) : null;
        if (pieces == null || pieces.Length == 0)
        {
            return null;
        }
        return pieces[UnityEngine.Random.Range(0, pieces.Length)];
    }

    /// <summary>
    /// True when the worn piece is the piece of the prefab reference.
    /// </summary>
    public static bool IsWearing(AssetReference clothingPrefab, ClothingPiece wornPiece)
    {
        if (!wornPiece || clothingPrefab == null || !InstanceExists)
        {
            return false;
        }
        ClothingAssetReference reference = GetRawInstance().GetClothingReference(clothingPrefab);
        return reference != null && reference.clothingGuid == wornPiece.GetGuid();
    }

    /// <summary>
    /// True when the worn piece is any of the prefab references.
    /// </summary>
    public static bool IsWearing(AssetReference[] clothingPrefabs, ClothingPiece wornPiece)
    {
        if (clothingPrefabs == null)
        {
            return false;
        }
        for (int i = 0; i < clothingPrefabs.Length; i++)
        {
            if (IsWearing(clothingPrefabs[i], wornPiece))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when the character wears at least one piece of the clothes data.
    /// </summary>
    public static bool IsWearing(CharacterCustomize characterCustomize, ClothingScriptableObject clothesData)
    {
        if (!characterCustomize || !clothesData)
        {
            return false;
        }

        List<ClothingPiece> wornPieces = characterCustomize.GetAttachedClothing();
        if (wornPieces == null)
        {
            return false;
        }
        for (int i = 0; i < wornPieces.Count; i++)
        {
            ClothingPiece wornPiece = wornPieces[i];
            if (!wornPiece)
            {
                continue;
            }
            ClothingPiece[] pieces = clothesData.GetClothingPieces(wornPiece.GetClothingSelectionType());
            if (pieces == null)
            {
                continue;
            }
            for (int j = 0; j < pieces.Length; j++)
            {
                if (pieces[j] && pieces[j].GetGuid() == wornPiece.GetGuid())
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// True when at least one of the players' characters wears a piece of the clothes data.
    /// </summary>
    public static bool IsAtleastOneIsWearing(ClothingScriptableObject clothesData, IEnumerable<PlayerController> playerControllers)
    {
        if (playerControllers == null)
        {
            return false;
        }
        foreach (PlayerController playerController in playerControllers)
        {
            PlayerCharacter playerCharacter = playerController ? playerController.GetPlayerCharacter() : null;
            if (playerCharacter && IsWearing(playerCharacter.GetPlayerCharacterCustomize(), clothesData))
            {
                return true;
            }
        }
        return false;
    }

    public static bool IsAtleastOneIsWearing(ClothingScriptableObject clothesData, params PlayerController[] playerControllers)
    {
        return IsAtleastOneIsWearing(clothesData, (IEnumerable<PlayerController>)playerControllers);
    }
}
