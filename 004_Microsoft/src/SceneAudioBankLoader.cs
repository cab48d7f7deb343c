/*
 * Loads the listed FMOD banks through AudioBankLoader when the object wakes, and unloads them on
 * destroy. The very early execution order puts the loading ahead of other scripts' Awake in the
 * scene.
 */
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
[DefaultExecutionOrder(-999999)]
public class SceneAudioBankLoader : MonoBehaviour
{
    [SerializeField, BankRef] private string[] banks;
    
    private bool bLoad;

    private void Awake()
    {
        Load();
    }

    public void Load()
    {
        // Guards against loading twice when Load is also called from outside.
        if (bLoad)
        {
            return;
        }

        bLoad = true;
        
        foreach (string bank in banks)
        {
            UnitySingleton<AudioBankLoader>.Instance.LoadBank(bank);
        }
        
        // Called once after all banks are queued.
        UnitySingleton<AudioBankLoader>.Instance.WaitForAllLoads();
    }

    private void OnDestroy()
    {
        // Only unloads banks this component actually loaded.
        if (bLoad && UnitySingleton<AudioBankLoader>.InstanceExists)
        {
            foreach (string bank in banks)
            {
                UnitySingleton<AudioBankLoader>.Instance.UnloadBank(bank);
            }
        }
    }
}
