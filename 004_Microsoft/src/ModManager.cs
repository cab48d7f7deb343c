/*
 * Loads and unloads UMod mod files with reference counting, and loads a mod's default scene under
 * the network manager's control. Each mod is keyed by the absolute path of its file URI. The first
 * request starts a LoadAsync coroutine, and later requests share that entry and either get the
 * host at once or queue on its completion callback. UnloadMod decrements the count and unloads at
 * zero. Loading, unloading and UnloadAllMods all pass through WaitTillSafe, which spaces them at
 * least a second apart using previousSafeTime; starting a mod scene load also bumps that time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ModWobblyLife;
using UMod;
using UnityEngine;
using ModWobblyLife.UI;
using Rewired;
using ModWobblyLife.Audio;
using HawkNetworking;
using UnityEngine.SceneManagement;
using ModWobblyLife.Network;

/// <summary>
/// Shared state for one mod path: refCount counts outstanding load requests, modHost stays null
/// until loading succeeds, and onComplete collects callbacks from requests that arrived while
/// loading.
/// </summary>
public class ModLoaded
{
    public int refCount;
    public ModHost modHost;
    public Action<ModHost> onComplete;
}

[RequireComponent(typeof(ModManagerHandler))]
[UnitySingleton(UnitySingletonAttribute.Type.Default, false)]
public class ModManager : UnitySingleton<ModManager>
{
    public const string MODFILETYPE = ".wobblymod";

    Dictionary<string, ModLoaded> loadedMods = new Dictionary<string, ModLoaded>();
    /// <summary>
    /// Hosts whose default scene is currently loading, so a repeated request for the same host does
    /// not start a second load.
    /// </summary>
    HashSet<ModHost> loadingScenes = new HashSet<ModHost>();
    float previousSafeTime = 0f;

    /// <summary>
    /// For a mod named "Racer" this resolves to the file Racer.wobblymod inside the Mods folder
    /// under Application.persistentDataPath.
    /// </summary>
    public void LoadMod(string modName, Action<ModHost> onComplete)
    {
        string modInstallPath = GetModInstallPath();
        LoadMod_Internal(modName, modInstallPath, onComplete);
    }

    public void LoadModRaw(string modFileDirectory, Action<ModHost> onComplete)
    {
        LoadMod_Internal(modFileDirectory, onComplete);
    }

    private void LoadMod_Internal(string modName, string modInstallPath, Action<ModHost> onComplete)
    {
        string coreModPath = MODFILETYPE;
        string bundlePath = Path.Combine(modInstallPath, modName + coreModPath);
        LoadModRaw(bundlePath, onComplete);
    }

    /// <summary>
    /// The path must parse as an absolute Uri or the constructor throws. A repeat request adds a
    /// reference even while the first load is still running and never starts a second coroutine.
    /// </summary>
    private void LoadMod_Internal(string urlPath, Action<ModHost> onComplete)
    {
        Uri modPath = new Uri(urlPath);
        if(loadedMods.TryGetValue(modPath.AbsolutePath, out ModLoaded modLoaded))
        {
            modLoaded.refCount++;
            if(modLoaded.modHost != null)
            {
                onComplete?.Invoke(modLoaded.modHost);
            }
            else
            {
                modLoaded.onComplete += onComplete;
            }
        }
        else
        {
            StartCoroutine(LoadAsync(modPath, onComplete));
        }
    }

    private IEnumerator LoadAsync(Uri uri, Action<ModHost> onComplete)
    {
        ModLoaded loaded = new ModLoaded();
        loaded.refCount = 1;
        loaded.modHost = null;
        loaded.onComplete += onComplete;

        ModAsyncOperation<ModHost> asyncHost = null;

        // The entry is added before waiting so that requests arriving during the wait join it
        // instead of loading the same file again.
        loadedMods.Add(uri.AbsolutePath, loaded);

        yield return WaitTillSafe();

        try
        {
            Debug.Log("Trying to load mod " + uri.AbsolutePath);
            asyncHost = Mod.LoadAsync(uri, true, null);
        }
        catch(Exception e)
        {
            Debug.LogError(e.ToString());

            // Only the entry this coroutine created is removed, in case the path was unloaded and
            // requested again meanwhile.
            if (loadedMods.TryGetValue(uri.AbsolutePath, out ModLoaded current) && current == loaded)
            {
                loadedMods.Remove(uri.AbsolutePath);
            }
        }

        if(asyncHost != null)
        {
            // Stops waiting early if the entry disappears, which UnloadMod or UnloadAllMods cause
            // while a load is pending.
            while (!asyncHost.IsDone && loadedMods.ContainsKey(uri.AbsolutePath))
            {
                yield return null;
            }
        }

        Debug.Log("Mod has finished loading " + uri.AbsolutePath);

        if (asyncHost != null && loadedMods.ContainsKey(uri.AbsolutePath))
        {
            if (!asyncHost.IsSuccessful)
            {
                Debug.Log("Mod failed to load " + uri.AbsolutePath);

                if(asyncHost.Result != null)
                {
                    asyncHost.Result.UnloadMod();
                }
                loaded.modHost = null;
                loadedMods.Remove(uri.AbsolutePath);
                loaded.onComplete?.Invoke(null);
            }
            else
            {
                Debug.Log("Mod loaded " + uri.AbsolutePath);

                loaded.modHost = asyncHost.Result;
                loaded.onComplete?.Invoke(asyncHost.Result);
            }
        }
        else
        {
            // Reached when Mod.LoadAsync threw or the entry was removed during loading; any host
            // that did load is unloaded again, and the waiting callbacks receive null.
            Debug.Log("Mod unloaded " + uri.AbsolutePath);

            loaded.modHost = null;

            if(asyncHost != null && asyncHost.Result != null)
            {
                asyncHost.Result.UnloadMod();
            }

            loaded.onComplete?.Invoke(null);
        }
    }

    /// <summary>
    /// The reference is released only after WaitTillSafe, and a null or untracked host is ignored.
    /// If the count reaches zero while loading is still pending, the queued callbacks get null.
    /// LoadAsync then finds the entry gone, stops waiting and unloads any host it already has.
    /// </summary>
    public void UnloadMod(ModHost modHost)
    {
        StartCoroutine(WaitTillSafe(() =>
        {
            if(modHost != null)
            {
                string modUrl = modHost.CurrentModPath.AbsolutePath;
                if(loadedMods.TryGetValue(modUrl, out ModLoaded assetBundleLoaded))
                {
                    if(--assetBundleLoaded.refCount <= 0)
                    {
                        try
                        {
                            if(assetBundleLoaded.modHost != null)
                            {
                                assetBundleLoaded.modHost.UnloadMod(true);
                            }
                            else
                            {
                                assetBundleLoaded.onComplete?.Invoke(null);
                            }

                            loadedMods.Remove(modUrl);
                            Debug.Log("Mod " + modUrl + " has been unloaded");
                        }
                        catch (Exception e)
                        {
                            Debug.LogError(e.ToString());
                        }
                    }
                }
            }
        }));       
    }

    /// <summary>
    /// Setting previousSafeTime here makes any pending WaitTillSafe wait at least another second
    /// before loading or unloading mods.
    /// </summary>
    public void LoadAndActivateDefaultScene(ModHost modHost)
    {
        previousSafeTime = Time.time;

        if (modHost != null && modHost.IsModLoaded && modHost.Scenes.DefaultScene != null && !loadingScenes.Contains(modHost))
        {
            StartCoroutine(LoadModScene(modHost));
        }
    }

    /// <summary>
    /// Holds network flushing off while the scene loads. It then releases flushing and waits for a
    /// flush and for every scene network object to register before ending the server's
    /// scene-loading phase. The loading screen stays up until both the scene operation and this
    /// whole sequence are done.
    /// </summary>
    IEnumerator LoadModScene(ModHost modHost)
    {
        loadingScenes.Add(modHost);

        HawkNetworkManager.DefaultInstance.AddDisableFlush(this);

        var asyncOperation = modHost.Scenes.DefaultScene.LoadAsync();

        bool bFinishedLoading = false;

        UnitySingleton<UILoadingCanvas>.Instance.ShowLoadingScreen(this, () => { return asyncOperation.IsDone && bFinishedLoading; });

        //Wait for scene to load
        HawkNetworkManager.DefaultInstance.ServerStartActiveSceneLoading(this);

        yield return new WaitUntil(() => { return asyncOperation.IsDone; });

        //Give a bit of padding for the registration to happen
        yield return new WaitForSeconds(0.1f); 

        HawkNetworkManager.DefaultInstance.RemoveDisableFlush(this);

        //Force a flush to register any scene objects
        yield return new WaitForSeconds(0.3f);

        //Wait until registration is complete for all scene objects
        yield return new WaitUntil(() => { return HawkNetworkManager.DefaultInstance.HasFlushed() && HawkNetworkManager.DefaultInstance.HasFinishedRegisteringNetworkObjects(); });

        HawkNetworkManager.DefaultInstance.ServerEndActiveSceneLoading(this);
        bFinishedLoading = true;

        loadingScenes.Remove(modHost);
    }

    public void UnloadAllMods()
    {
        StartCoroutine(WaitTillSafe(() =>
        {
            Mod.UnloadAllMods(true);
            loadedMods.Clear();

            Debug.Log("All mods unloaded");
        }));
    }

    /// <summary>
    /// Waits until more than one second has passed since previousSafeTime, then claims the slot by
    /// resetting it. Two requests waiting together therefore run about a second apart. For example,
    /// with previousSafeTime 0, the first runs once Time.time exceeds 1, and the second then sees a
    /// gap of 0 and waits roughly another second.
    /// </summary>
    IEnumerator WaitTillSafe(Action complete = null)
    {
        while (Time.time - previousSafeTime <= 1.0f)
        {
            yield return null;
        }

        previousSafeTime = Time.time;
        complete?.Invoke();
    }

    /// <summary>
    /// If the error data or the save info is missing, neither callback is invoked. After the player
    /// accepts once, bModSafetyTip is set and later calls confirm without a prompt; declining
    /// leaves it unset, so the prompt appears again.
    /// </summary>
    public static void CheckShowModSafetyTip(Action confirm, Action decline)
    {
        WobblyNetworkErrorData errorData = UnitySingleton<PersistentContentManager>.Instance.GetErrorData();
        if (!errorData)
        {
            return;
        }

        SaveInfoData saveInfoData = SaveGameManager.Instance.GetSaveInfoData();
        if(saveInfoData == null)
        {
            return;
        }

        if(!saveInfoData.bModSafetyTip)
        {
            string title = errorData.ui_downloadModSafetyTipPrompt.title.GetLocalizedString();
            string description = errorData.ui_downloadModSafetyTipPrompt.description.GetLocalizedString();
            string yesLabel = errorData.ui_yes.GetLocalizedString();
            string noLabel = errorData.ui_no.GetLocalizedString();

            UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt(title, description, new PromptButtonAction(yesLabel, () =>
            {
                if(saveInfoData != null)
                {
                    saveInfoData.bModSafetyTip = true;
                }
                
                confirm?.Invoke();
            }), new PromptButtonAction(noLabel, () =>
            {
                decline?.Invoke();
            }));
        }
        else
        {
            confirm?.Invoke();
        }
    }

    public string GetModInstallPath()
    {
        return Application.persistentDataPath + "/Mods";
    }

    public string GetModUploadPath()
    {
        return Application.persistentDataPath + "/ModUpload";
    }
}
