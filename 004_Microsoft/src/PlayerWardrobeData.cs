/*
 * Holds the player's unlocked clothing as four lists, one per selection type, as part of the save
 * game. PostLoad replaces any list the save left null and then removes entries whose IsValid
 * fails, while IsValid only reports such entries without changing anything.
 * GetUnlockedClothingData maps a selection type to its list, and HasUnlockedSomeClothing tells
 * whether any list has entries.
 */
using HawkNetworking;
using System.Collections.Generic;
using System;
using Utils;

[Serializable]
public class PlayerWardrobeData : ISaveGame
{
    public HawkMessageList<ClothingPieceData> WardrobeHats = new HawkMessageList<ClothingPieceData>();
    public HawkMessageList<ClothingPieceData> WardrobeTops = new HawkMessageList<ClothingPieceData>();
    public HawkMessageList<ClothingPieceData> WardrobeBottoms = new HawkMessageList<ClothingPieceData>();
    public HawkMessageList<ClothingPieceData> WardrobeOutfits = new HawkMessageList<ClothingPieceData>();

    public void Default()
    {
    }

    public void PreSave()
    {
    }

    public void PostLoad()
    {
        if (WardrobeHats == null)
        {
            WardrobeHats = new HawkMessageList<ClothingPieceData>();
        }

        if (WardrobeTops == null)
        {
            WardrobeTops = new HawkMessageList<ClothingPieceData>();
        }

        if (WardrobeBottoms == null)
        {
            WardrobeBottoms = new HawkMessageList<ClothingPieceData>();
        }

        if (WardrobeOutfits == null)
        {
            WardrobeOutfits = new HawkMessageList<ClothingPieceData>();
        }

        // Runs after the null checks above, which RemoveInvalidClothes relies on since it does not
        // check for null itself.
        RemoveInvalidClothes(WardrobeHats);
        RemoveInvalidClothes(WardrobeTops);
        RemoveInvalidClothes(WardrobeBottoms);
        RemoveInvalidClothes(WardrobeOutfits);
    }

    /// <summary>
    /// Returns the stored list itself, so a caller's changes go straight into the save data; any
    /// type other than the four handled yields null.
    /// </summary>
    public List<ClothingPieceData> GetUnlockedClothingData(ClothingSelectionType type)
    {
        switch (type)
        {
            case ClothingSelectionType.Hat:
                return WardrobeHats;

            case ClothingSelectionType.Top:
                return WardrobeTops;

            case ClothingSelectionType.Bottom:
                return WardrobeBottoms;

            case ClothingSelectionType.Outfit:
                return WardrobeOutfits;
        }

        return null;
    }

    private void RemoveInvalidClothes(List<ClothingPieceData> clothingPieces)
    {
        clothingPieces.RemoveAll(x => { return !x.IsValid(); });
    }

    /// <summary>
    /// Returns false at the first invalid piece; an empty list counts as valid.
    /// </summary>
    private bool IsValid(List<ClothingPieceData> clothingPieces)
    {
        foreach (var piece in clothingPieces)
        {
            if (!piece.IsValid())
            {
                return false;
            }
        }

        return true;
    }

    public bool IsValid()
    {
        if (!IsValid(WardrobeHats))
        {
            return false;
        }

        if (!IsValid(WardrobeTops))
        {
            return false;
        }

        if (!IsValid(WardrobeBottoms))
        {
            return false;
        }

        if (!IsValid(WardrobeOutfits))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Tolerates null lists, unlike IsValid, so it can be called before PostLoad.
    /// </summary>
    public bool HasUnlockedSomeClothing()
    {
        if (WardrobeHats != null && WardrobeHats.Count > 0)
        {
            return true;
        }

        if (WardrobeTops != null && WardrobeTops.Count > 0)
        {
            return true;
        }

        if (WardrobeBottoms != null && WardrobeBottoms.Count > 0)
        {
            return true;
        }

        if (WardrobeOutfits != null && WardrobeOutfits.Count > 0)
        {
            return true;
        }

        return false;
    }
}
