/*
 * Aggregates one player's saved sections: worn clothes, wardrobe, vehicles, houses, misc, pet and
 * external data. As a save-game object it fills any null section in PreSave and PostLoad and then
 * forwards that call to each section; as a network message it writes and reads only clothes,
 * houses and misc. CurrentClothes is never created here, so it must be set before Default,
 * PreSave, PostLoad or IsValid. ApplyCurrentClothesToWardrobe copies the worn pieces back over
 * their matching wardrobe entries.
 */
using System;
using HawkNetworking;
using Utils;

[Serializable]
public class SavePlayerPersistentData : IHawkMessage, ISaveGame
{
    public PlayerClothesData CurrentClothes
    {
        get;
        set;
    }

    public PlayerWardrobeData WardrobeData
    {
        get;
        set;
    }

    public PlayerVehiclesData VehiclesData
    {
        get;
        set;
    }

    public PlayerHousesData HousesData
    {
        get;
        set;
    }

    public PlayerMiscData MiscData
    {
        get;
        set;
    }

    public PlayerPetData PetData
    {
        get;
        set;
    }

    public PlayerExternalData ExternalData
    {
        get;
        set;
    }

    public void Default()
    {
        // Unlike the other sections, CurrentClothes is not null-checked, and HousesData is not
        // reset here.
        CurrentClothes.Default();

        if (WardrobeData != null)
        {
            WardrobeData.Default();
        }

        if (VehiclesData != null)
        {
            VehiclesData.Default();
        }

        if (MiscData != null)
        {
            MiscData.Default();
        }

        if (PetData != null)
        {
            PetData.Default();
        }

        if (ExternalData != null)
        {
            ExternalData.Default();
        }
    }

    /// <summary>
    /// Reads must follow the order Serialize writes: clothes, houses, then misc. The other sections
    /// are not sent and are left as they are.
    /// </summary>
    public void Deserialize(HawkNetReader reader)
    {
        CurrentClothes = reader.ReadHawkMessage<PlayerClothesData>();

        HousesData = reader.ReadHawkMessage<PlayerHousesData>();
        MiscData = reader.ReadHawkMessage<PlayerMiscData>();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(CurrentClothes);

        writer.Write(HousesData);
        writer.Write(MiscData);
    }

    /// <summary>
    /// Every section is created before PreSave is forwarded, so each one is written even if it was
    /// never loaded.
    /// </summary>
    public void PreSave()
    {
        CurrentClothes.PreSave();

        if (WardrobeData == null)
        {
            WardrobeData = new PlayerWardrobeData();
        }

        if (VehiclesData == null)
        {
            VehiclesData = new PlayerVehiclesData();
        }

        if (HousesData == null)
        {
            HousesData = new PlayerHousesData();
        }

        if (MiscData == null)
        {
            MiscData = new PlayerMiscData();
        }

        if (PetData == null)
        {
            PetData = new PlayerPetData();
        }

        if (ExternalData == null)
        {
            ExternalData = new PlayerExternalData();
        }

        WardrobeData.PreSave();
        VehiclesData.PreSave();
        HousesData.PreSave();
        MiscData.PreSave();
        PetData.PreSave();
        ExternalData.PreSave();
    }

    /// <summary>
    /// Any section the loaded data lacks is created empty before its PostLoad runs, so later code
    /// can use every section without null checks.
    /// </summary>
    public void PostLoad()
    {
        CurrentClothes.PostLoad();

        if (WardrobeData == null)
        {
            WardrobeData = new PlayerWardrobeData();
        }

        if (VehiclesData == null)
        {
            VehiclesData = new PlayerVehiclesData();
        }

        if (HousesData == null)
        {
            HousesData = new PlayerHousesData();
        }

        if (MiscData == null)
        {
            MiscData = new PlayerMiscData();
        }

        if (PetData == null)
        {
            PetData = new PlayerPetData();
        }

        if (ExternalData == null)
        {
            ExternalData = new PlayerExternalData();
        }

        WardrobeData.PostLoad();
        VehiclesData.PostLoad();
        HousesData.PostLoad();
        MiscData.PostLoad();
        PetData.PostLoad();
        ExternalData.PostLoad();
    }

    public void ApplyCurrentClothesToWardrobe()
    {
        if (WardrobeData == null)
        {
            WardrobeData = new PlayerWardrobeData();
        }

        // Each index is the wardrobe entry that IsClothingPiece matches with the worn piece, or -1
        // when there is none.
        int hatIndex = WardrobeData.WardrobeHats.FindIndex(x => { return x.IsClothingPiece(CurrentClothes.ClothingHat); });
        int topIndex = WardrobeData.WardrobeTops.FindIndex(x => { return x.IsClothingPiece(CurrentClothes.ClothingTop); });
        int bottomIndex = WardrobeData.WardrobeBottoms.FindIndex(x => { return x.IsClothingPiece(CurrentClothes.ClothingBottom); });
        int outfitIndex = WardrobeData.WardrobeOutfits.FindIndex(x => { return x.IsClothingPiece(CurrentClothes.ClothingOutfit); });

        // The worn data replaces the matching entry, so its current state is what the wardrobe
        // keeps; worn pieces not found in the wardrobe are not added.
        if (hatIndex >= 0)
        {
            WardrobeData.WardrobeHats[hatIndex] = CurrentClothes.ClothingHat;
        }

        if (topIndex >= 0)
        {
            WardrobeData.WardrobeTops[topIndex] = CurrentClothes.ClothingTop;
        }

        if (bottomIndex >= 0)
        {
            WardrobeData.WardrobeBottoms[bottomIndex] = CurrentClothes.ClothingBottom;
        }

        if (outfitIndex >= 0)
        {
            WardrobeData.WardrobeOutfits[outfitIndex] = CurrentClothes.ClothingOutfit;
        }
    }

    /// <summary>
    /// Assumes every section is non-null, as it is after PostLoad or PreSave.
    /// </summary>
    public bool IsValid()
    {
        if (!CurrentClothes.IsValid())
        {
            return false;
        }

        if (!WardrobeData.IsValid())
        {
            return false;
        }

        if (!VehiclesData.IsValid())
        {
            return false;
        }

        if (!HousesData.IsValid())
        {
            return false;
        }

        if (!MiscData.IsValid())
        {
            return false;
        }

        if (!PetData.IsValid())
        {
            return false;
        }

        if (!ExternalData.IsValid())
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// A player counts as new only with zero money and no unlocked clothing; any nonzero money,
    /// positive or negative, means not new.
    /// </summary>
    public bool IsNewPlayer()
    {
        if (MiscData.money != 0)
        {
            return false;
        }

        if (WardrobeData.HasUnlockedSomeClothing())
        {
            return false;
        }

        return true;
    }
}
