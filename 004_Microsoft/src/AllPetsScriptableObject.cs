/*
 * PetAssetReference holds a pet's name, guid string and prefab reference, and parses the string
 * into a Guid after Unity deserializes it. AllPetsScriptableObject hands its whole array to the
 * PetManager singleton. A flag makes Register and Unregister alternate, and a repeated call logs
 * an error and does nothing.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;


[Serializable]
public class PetAssetReference : ISerializationCallbackReceiver {
    [SerializeField]
    private string guidStr;
    [SerializeField]
    private string petName;

    /// <summary>
    /// Stays Guid.Empty when guidStr is missing or unparseable, because TryParse writes Guid.Empty
    /// on failure.
    /// </summary>
    private Guid guid = Guid.Empty;

    public AssetReference prefab;

    /// <summary>
    /// Does not parse guidStr, so GetGuid returns Guid.Empty for objects built here until
    /// OnAfterDeserialize runs.
    /// </summary>
    public PetAssetReference(string petName, string guidStr) {
        this.petName = petName;
        this.guidStr = guidStr;
    }
    
    public void OnAfterDeserialize() {
        Guid.TryParse(guidStr, out guid);
    }

    public void OnBeforeSerialize() {
        
    }

    public Guid GetGuid() {
        return guid;
    }

    public string GetPetName() {
        return petName;
    }
};

[CreateAssetMenu(fileName = "AllPets", menuName = "ScriptableObjects/Data/AllPets", order = 1)]
public class AllPetsScriptableObject : ScriptableObject {
    [SerializeField]
    private PetAssetReference[] petReferences;

    private bool bRegistered = false;
    /// <summary>
    /// Editing the asset in the inspector clears the flag, so Register can run again afterwards.
    /// </summary>
    private void OnValidate() {
        bRegistered = false;
    }

    public void Register() {
        if (bRegistered) {
            Debug.LogError("Already registered");
            return;
        }
        bRegistered = true;
        UnitySingleton<PetManager>.Instance.Register(petReferences);
    }

    public void Unregister() {
        if (!bRegistered) {
            Debug.LogError("Already not registered");
            return;
        }
        bRegistered = false;
        UnitySingleton<PetManager>.Instance.Unregister(petReferences);
    }
}
