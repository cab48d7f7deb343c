/*
 * Stores the player's pets: three pet slots with a name and colour, the index of the selected
 * slot, and a list of unlocked pet GUIDs. PetData is the networked form of one pet. When received,
 * its name goes through the BWF bad-word filter and is cut to 15 characters. PlayerPetData needs
 * PostLoad to have created petDatas before SetPetData or GetPet, which index the array directly.
 * Default only sets the selection to -1, which makes GetSelectedPet return null.
 */
using Crosstales.BWF;
using Crosstales.BWF.Model.Enum;
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public struct PetData : IHawkMessage
{
    public Guid guid;
    public string petName;
    public SerializableColor petColor;

    public void Deserialize(HawkNetReader reader)
    {
        guid = reader.ReadGUID();
        petName = reader.ReadString();
        petColor = reader.ReadColor();
        // The filter runs on the received name, so the name may differ from what the sender wrote.
        // The cut that follows counts characters of the filtered text.
        petName = BWFManager.Instance.ReplaceAll(petName, ManagerMask.BadWord);
        // For example, a 20-character name keeps its first 15 characters, and a name of exactly 15
        // stays the same.
        if(petName.Length >= 15)
        {
            petName = petName.Substring(0, 15);
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(guid);
        writer.Write(petName);
        writer.Write(petColor);
    }
}

[Serializable]
public class PlayerPetData : ISaveGame
{
    private PetData[] petDatas;
    private sbyte selectedPetIndex;
    private List<Guid> unlockedPets;

    public void Default()
    {
        selectedPetIndex = -1;
    }

    public void PreSave()
    {
    }

    public void PostLoad()
    {
        if(petDatas == null)
        {
            petDatas = new PetData[3];
        }

        if (unlockedPets == null)
        {
            unlockedPets = new List<Guid>();
        }
    }

    public bool IsValid()
    {
        return true;
    }

    public void SetSelectedPetIndex(int selectedPetIndex)
    {
        // Stored as an sbyte, so the index must fit from -128 to 127. An index outside the slot
        // range makes GetSelectedPet return null.
        this.selectedPetIndex = (sbyte)selectedPetIndex;
    }

    /// <summary>
    /// Calling it with no data clears the slot to a default PetData (empty GUID, null name, default
    /// colour). An out-of-range slot is ignored.
    /// </summary>
    public void SetPetData(int dataSlot, PetData? data = null)
    {
        if(dataSlot < 0 || dataSlot >= petDatas.Length)
        {
            return;
        }

        petDatas[dataSlot] = data.GetValueOrDefault();
    }

    public PetData? GetSelectedPet()
    {
        return GetPet(selectedPetIndex);
    }

    public PetData? GetPet(int slotIndex)
    {
        if(slotIndex < 0 || slotIndex >= petDatas.Length)
        {
            return null;
        }

        return petDatas[slotIndex];
    }

    public int GetSelectedPetIndex()
    {
        return selectedPetIndex;
    }

    public bool UnlockPet(Guid petGUID)
    {
        // Rejects duplicates and Guid.Empty. It also returns false while unlockedPets is null.
        if (IsUnlocked(petGUID))
        {
            return false;
        }

        if(petGUID == Guid.Empty)
        {
            return false;
        }

        if (unlockedPets != null)
        {
            unlockedPets.Add(petGUID);
            return true;
        }

        return false;
    }

    public bool LockPet(Guid petGUID)
    {
        if (!IsUnlocked(petGUID))
        {
            return false;
        }

        if (unlockedPets != null)
        {
            if (unlockedPets.Remove(petGUID))
            {
                return true;
            }
        }

        return false;
    }

    public bool IsUnlocked(Guid petGUID)
    {
        if (unlockedPets != null)
        {
            return unlockedPets.Contains(petGUID);
        }

        return false;
    }
}
