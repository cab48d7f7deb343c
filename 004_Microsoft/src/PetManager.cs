/*
 * Keeps a registry of pet asset references that can be looked up by pet Guid or by the
 * Addressables asset GUID string of the pet's prefab, plus a list in registration order. Register
 * and Unregister change all three collections together, so both lookups and GetAllPets describe
 * the same set of pets.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

[UnitySingleton(UnitySingletonAttribute.Type.StaticAlwaysExists)]
public class PetManager : UnitySingleton<PetManager>
{
    /// <summary>
    /// Returns null when no pet was registered with this prefab's asset GUID, because TryGetValue
    /// leaves value at its default.
    /// </summary>
    public PetAssetReference GetPetPrefab(AssetReference petPrefab)
    {
        registeredPetHashTableAssetReference.TryGetValue(petPrefab.AssetGUID, out PetAssetReference value);

        return value;
    }

    public PetAssetReference GetPetPrefab(Guid petGuid)
    {
        registeredPetHashTable.TryGetValue(petGuid, out PetAssetReference value);

        return value;
    }

    /// <summary>
    /// Only the Guid is compared, so any registered entry with the same Guid counts.
    /// </summary>
    public bool IsRegistered(Pet pet)
    {
        return IsRegistered(pet.GetGuid());
    }

    public bool IsRegistered(Guid petGuid)
    {
        return registeredPetHashTable.ContainsKey(petGuid);
    }

    public PetAssetReference[] GetAllPets()
    {
        // ToArray copies the list, so the result keeps registration order and changing it leaves
        // the registry untouched.
        return registeredPets.ToArray();
    }

    public void Register(IList<PetAssetReference> pets)
    {
        for (int i = 0; i < pets.Count; i++)
        {
            Register(pets[i]);
        }
    }

    public void Unregister(IList<PetAssetReference> pets)
    {
        for (int i = 0; i < pets.Count; i++)
        {
            Unregister(pets[i]);
        }
    }

    public void Register(PetAssetReference pet)
    {
        Guid petGuid = pet.GetGuid();

        // Dictionary.Add throws on a Guid already present, so each pet can be registered once; its
        // prefab AssetGUID must be unique as well.
        registeredPetHashTable.Add(petGuid, pet);
        registeredPets.Add(pet);

        registeredPetHashTableAssetReference.Add(pet.prefab.AssetGUID, pet);
    }

    public void Unregister(PetAssetReference pet)
    {
        Guid petGuid = pet.GetGuid();

        // Removing an absent key returns false without throwing, so unregistering an unknown pet
        // changes nothing; the list drops only its first equal entry.
        registeredPetHashTable.Remove(petGuid);
        registeredPets.Remove(pet);

        registeredPetHashTableAssetReference.Remove(pet.prefab.AssetGUID);
    }

    private Dictionary<Guid, PetAssetReference> registeredPetHashTable = new Dictionary<Guid, PetAssetReference>();
    private Dictionary<string, PetAssetReference> registeredPetHashTableAssetReference = new Dictionary<string, PetAssetReference>();
    private List<PetAssetReference> registeredPets = new List<PetAssetReference>();
}
