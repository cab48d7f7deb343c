/*
 * Keeps a reference count per FMOD bank: a bank is loaded on its first request and unloaded when
 * its count drops to zero. Two serialized lists feed it. Loading-screen banks are loaded once,
 * either all at once or one per frame. The main banks are added by Load after them, which then
 * tells each SceneAudioBankLoader it finds to load as well. Awake turns off the FMOD plugin's
 * automatic bank loading, and OnDestroy unloads whatever is still tracked.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[UnitySingleton(UnitySingletonAttribute.Type.Global, false, "Prefabs/Manager/AudioBankLoader", false, true)]
public class AudioBankLoader : UnitySingleton<AudioBankLoader>
{
    [SerializeField, FMODUnity.BankRef]
    [Tooltip("Banks which load once the loasing screen is up")]
    private string[] banks;

    [SerializeField, FMODUnity.BankRef]
    [Tooltip("Banks which load before the loading screen is up")]
    private string[] loadingBanks;

    /// <summary>
    /// Maps a bank name to its outstanding LoadBank calls; a name is present only while its count
    /// is at least one.
    /// </summary>
    private Dictionary<string, int> loadedBanks = new Dictionary<string, int>();

    private bool bActivatedLoading;

    private bool bLoadedLoadingBanks;

    protected override void Awake()
    {
        base.Awake();
        FMODUnity.Settings.Instance.BankLoadType = FMODUnity.BankLoadType.None;
    }

    private void OnDestroy()
    {
        // Each bank is unloaded once, whatever its count.
        foreach (KeyValuePair<string, int> pair in loadedBanks)
        {
            FMODUnity.RuntimeManager.UnloadBank(pair.Key);
        }
    }

    public void LoadBank(string bank)
    {
        int referenceCount = 0;
        // A missing key leaves the count at 0, so the first request loads the bank and later ones
        // only bump the count; two loads give 2 and need two unloads.
        loadedBanks.TryGetValue(bank, out referenceCount);

        if (referenceCount > 0)
        {
            loadedBanks[bank]++;
        }
        else
        {
            FMODUnity.RuntimeManager.LoadBank(bank);
            loadedBanks[bank] = 1;
        }
    }
    public void UnloadBank(string bank)
    {
        int referenceCount = 0;
        // Names never loaded, or already unloaded, are ignored.
        if (loadedBanks.TryGetValue(bank, out referenceCount))
        {
            referenceCount--;
            if (referenceCount <= 0)
            {
                FMODUnity.RuntimeManager.UnloadBank(bank);
                loadedBanks.Remove(bank);
            }
            else
            {
                loadedBanks[bank] = referenceCount;
            }
        }
    }

    public IEnumerator LoadLoadingBanksAsync()
    {
        if (bLoadedLoadingBanks)
        {
            yield break;
        }

        // Set before the first yield, so a second call or LoadLoadingBanks made while this
        // coroutine runs returns at once.
        bLoadedLoadingBanks = true;

        foreach (string bank in loadingBanks)
        {
            LoadBank(bank);
            // Waits a frame after each request, then until no sample data is loading, so banks
            // come in one at a time.
            yield return null;
            while (IsLoading())
            {
                yield return null;
            }
        }
    }

    public void LoadLoadingBanks()
    {
        if (bLoadedLoadingBanks)
        {
            return;
        }

        foreach (string bank in loadingBanks)
        {
            LoadBank(bank);
        }

        bLoadedLoadingBanks = true;
    }

    public void Load()
    {
        // Runs once; later calls, or a missing list, do nothing. Loading-screen banks go first and
        // are skipped if already loaded.
        if (banks == null || bActivatedLoading)
        {
            return;
        }

        LoadLoadingBanks();

        bActivatedLoading = true;

        foreach (string bank in banks)
        {
            LoadBank(bank);
        }

        SceneAudioBankLoader[] sceneAudioBankLoaders = FindObjectsOfType<SceneAudioBankLoader>();
        for (int i = 0; i < sceneAudioBankLoaders.Length; i++)
        {
            sceneAudioBankLoaders[i].Load();
        }
    }

    public void WaitForAllLoads()
    {
        FMODUnity.RuntimeManager.WaitForAllSampleLoading();
    }

    public bool IsLoading()
    {
        // Reports sample loading for any bank, not only those tracked here.
        return FMODUnity.RuntimeManager.AnySampleDataLoading();
    }
}

public static class EventInstanceExtensions
{
    /// <summary>
    /// keyOff lets the event continue past its sustain point.
    /// </summary>
    public static void triggerCue(this FMOD.Studio.EventInstance instance)
    {
        instance.keyOff();
    }
}
