/*
 * Holds a player's worn clothing as four slots (hat, top, bottom and outfit), each made of a
 * prefab GUID plus a primary colour, and moves them over the network. PlayerClothesData hands each
 * slot to ClothingPieceData for reading and writing. For that reason the slot order in Serialize
 * and Deserialize must match on both ends. Its save-game hooks do nothing, and IsValid always
 * returns true.
 */
using System;
using UnityEngine;
using HawkNetworking;

[System.Serializable]
public struct PlayerClothesData : IHawkMessage, ISaveGame
{
    public ClothingPieceData ClothingHat
    {
        get; set;
    }

    public ClothingPieceData ClothingTop
    {
        get; set;
    }

    public ClothingPieceData ClothingBottom
    {
        get; set;
    }

    public ClothingPieceData ClothingOutfit
    {
        get; set;
    }

    public void Default()
    {
    } 
    
    
    /// <summary>
    /// Reads the slots in the same order that Serialize writes them (hat, top, bottom, outfit).
    /// Changing the order in only one of the two methods would put pieces in the wrong slots.
    /// </summary>
    public void Deserialize(HawkNetReader reader)
    {
        ClothingHat = reader.ReadHawkMessage<ClothingPieceData>();
        ClothingTop = reader.ReadHawkMessage<ClothingPieceData>();
        ClothingBottom = reader.ReadHawkMessage<ClothingPieceData>();
        ClothingOutfit = reader.ReadHawkMessage<ClothingPieceData>();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(ClothingHat);
        writer.Write(ClothingTop);
        writer.Write(ClothingBottom);
        writer.Write(ClothingOutfit);
    }

    public void PreSave()
    {
    }

    public void PostLoad()
    {
    }

    public bool IsValid()
    {
        return true;
    }
}

[System.Serializable]
public struct ClothingPieceData : IHawkMessage
{
    public Guid clothingPrefabGUID;
    public SerializableColor clothingPrimaryColor;

    public void Deserialize(HawkNetReader reader)
    {
        clothingPrefabGUID = reader.ReadGUID();
        clothingPrimaryColor = reader.ReadColor();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(clothingPrefabGUID);
        writer.Write(clothingPrimaryColor);
    }

    public bool IsClothingPiece(Guid clothingGuid)
    {
        return clothingGuid == clothingPrefabGUID;
    }

    public bool IsClothingPiece(ClothingPiece clothingPiece)
    {
        // Unity's object truthiness makes a missing or destroyed component return false before any
        // GUID is compared.
        if(!clothingPiece)
        {
            return false;
        }
        return clothingPiece.GetGuid() == clothingPrefabGUID;
    }

    public bool IsClothingPiece(ClothingPieceData data)
    {
        return clothingPrefabGUID == data.clothingPrefabGUID;
    }

    public bool IsValid()
    {
        // A slot whose GUID is Guid.Empty counts as invalid. The colour is not checked.
        return Guid.Empty != clothingPrefabGUID;
    }
}
