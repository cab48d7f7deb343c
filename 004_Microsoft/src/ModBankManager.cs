/*
 * Loads FMOD Studio banks from in-memory text assets and tracks them by bank ID so they can be
 * unloaded later. LoadBank registers each new bank in the singleton's dictionary and UnloadBank
 * unloads and forgets it. OnDestroy unloads whatever is still registered.
 */
using FMODUnity;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using FMOD.Studio;
using FMOD;
using UMod;
using Debug = UnityEngine.Debug;

[UnitySingleton(needGameObject = true)]
public class ModBankManager : UnitySingleton<ModBankManager>
{
    Dictionary<Guid, FMOD.Studio.Bank> loadedBanks = new Dictionary<Guid, FMOD.Studio.Bank>();

    /// <summary>
    /// Returns the bank's ID on success and Guid.Empty when FMOD reports the bank as already
    /// loaded; any other FMOD error throws BankLoadException.
    /// </summary>
    public static Guid LoadBank(TextAsset asset, bool bLoadSamples = false)
    {
        FMOD.Studio.Bank bank;
        RESULT Result = RuntimeManager.StudioSystem.loadBankMemory(asset.bytes, LOAD_BANK_FLAGS.NORMAL, out bank);
        if (Result == RESULT.OK)
        {
            if(bLoadSamples)
            {
                bank.loadSampleData();
            }

            GUID bankGUID;
            bank.getID(out bankGUID);
            // An ID already in the dictionary is logged and the existing entry is kept, but the ID
            // is still returned.
            if (UnitySingleton<ModBankManager>.Instance.loadedBanks.ContainsKey(bankGUID))
            {
                Debug.LogError("Something has gone wrong - Bank appears to be loaded??");
            }
            else
            {
                UnitySingleton<ModBankManager>.GetRawInstance().loadedBanks.Add(bankGUID, bank);
            }
            return bankGUID;

        }
        else if (Result == RESULT.ERR_EVENT_ALREADY_LOADED)
        {
            Debug.LogError("Bank is already loaded: " + asset.name);
        }
        else
        {
            throw new BankLoadException(asset.name, Result);
        }

        return Guid.Empty;
    }

    public static bool UnloadBank(Guid bankGUID)
    {
        ModBankManager rawInstance = UnitySingleton<ModBankManager>.GetRawInstance();
        if(rawInstance != null && rawInstance.loadedBanks.TryGetValue(bankGUID, out FMOD.Studio.Bank bank))
        {
            bank.unload();
            rawInstance.loadedBanks.Remove(bankGUID);
            return true;
        }

        return false;
    }

    private void OnDestroy()
    {
        // Keys are copied first because UnloadBank removes entries, and removing while enumerating
        // the live key collection would throw.
        foreach (Guid bankGUID in loadedBanks.Keys.ToArray())
        {
            UnloadBank(bankGUID);
        }
    }
}
