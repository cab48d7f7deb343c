/*
 * Drives start-up from a loading scene. Start lowers background loading priority and launches two
 * coroutines, one for the splash sequence and one for the load chain. The load chain initializes
 * Addressables, loads the loading audio banks and shows the loading canvas. It then waits for the
 * splash coroutine before creating the word filter and loading audio, localization and persistent
 * content. The two coroutines meet through bFmodLoadingCompleted and bSplashScreenDone. The main
 * menu scene is loaded without activation and is activated only once audio banks stop loading.
 */
using FMODUnity;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.Localization.Settings;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Rendering;
using Crosstales.BWF;
using Crosstales.Common.Util;

/// <summary>
/// This class is used to manage the loading scene and the loading screen and anything used to load the game
/// </summary>
[DisallowMultipleComponent]
public class LoadingScene : MonoBehaviour
{
    #region Fields

    [SerializeField] private SplashScreenManager splashScreenManager;

    /// <summary>
    /// One cached 0.1 second wait, reused before and after each audio bank polling loop so no new
    /// object is made per wait.
    /// </summary>
    private WaitForSeconds fmodDelay = new WaitForSeconds(0.1f);
    private Coroutine splashScreenCoroutine;
    /// <summary>
    /// Set only at the end of SplashScreen; WaitTillLoading waits on it before showing the loading
    /// screen a second time.
    /// </summary>
    private bool bSplashScreenDone;
    /// <summary>
    /// Set only at the end of LoadFMODLoading; both coroutines wait on it, so the splash sequence
    /// cannot begin until the loading banks are in.
    /// </summary>
    private bool bFmodLoadingCompleted;
    #endregion

    #region Private

    private AsyncOperationHandle<IResourceLocator> initializeAsyncHandle;

    private AsyncOperationHandle<SceneInstance> sceneLoadedHandle;
    #endregion

    private void Start()
    {
        // Low priority gives asynchronous loads less time each frame, keeping frames smooth while
        // the splash and loading screens play.
        Application.backgroundLoadingPriority = ThreadPriority.Low;

        if (Application.platform == RuntimePlatform.Android)
        {
            SaveGraphicsData saveGraphicsData = new SaveGraphicsData();
            saveGraphicsData.PostLoad();
        }

        splashScreenCoroutine = StartCoroutine(SplashScreen());

        StartCoroutine(WaitTillLoading());
    }

    private IEnumerator WaitTillLoading()
    {
        initializeAsyncHandle = Addressables.InitializeAsync();
        yield return initializeAsyncHandle;

        StartCoroutine(LoadFMODLoading());
        yield return new WaitUntil(() => bFmodLoadingCompleted);

        bool bLoadingScreenLoaded = false;
        // The callback only flips a local flag, which the WaitUntil below polls each frame.
        UnitySingleton<UILoadingCanvas>.TouchInstanceAsync((x) => bLoadingScreenLoaded = true);
        yield return new WaitUntil(() => bLoadingScreenLoaded);

        // The loading screen is shown here with the last argument false, and again after the
        // splash with true.
        UnitySingleton<UILoadingCanvas>.Instance.ShowLoadingScreen(this, null, false);

        yield return splashScreenCoroutine;
        yield return new WaitUntil(() => bSplashScreenDone);

        UnitySingleton<UILoadingCanvas>.Instance.ShowLoadingScreen(this, null, true);

        yield return new WaitForSeconds(0.5f);

        Singleton<BWFManager>.CreateInstance(true, true, true);
        // CreateInstance may not give a ready instance at once, so this polls each frame until the
        // raw instance exists and reports isReady.
        while (!Singleton<BWFManager>.GetRawInstance() || !Singleton<BWFManager>.GetRawInstance().isReady)
        {
            yield return null;
        }

        UnitySingleton<AudioBankLoader>.Instance.Load();

        initializeAsyncHandle = Addressables.InitializeAsync();
        yield return initializeAsyncHandle;

        AsyncOperationHandle<LocalizationSettings> initializationOperation = LocalizationSettings.InitializationOperation;
        yield return initializationOperation;

        yield return new WaitUntil(() => UnitySingleton<PersistentContentManager>.Instance.IsLoaded());

        // activateOnLoad is false, so the scene loads in the background at priority 100 and stays
        // inactive until ActivateAsync below, after audio banks finish.
        sceneLoadedHandle = Addressables.LoadSceneAsync("Game/Scenes/MainMenu.unity", LoadSceneMode.Single, false, 100);

        yield return fmodDelay;
        while (UnitySingleton<AudioBankLoader>.Instance.IsLoading())
        {
            yield return null;
        }
        yield return fmodDelay;


        yield return sceneLoadedHandle;
        yield return sceneLoadedHandle.Result.ActivateAsync();
    }

    private IEnumerator LoadFMODLoading()
    {
        bool bAudioBankCompleted = false;

        UnitySingleton<AudioBankLoader>.TouchInstanceAsync((x) =>
        {
            bAudioBankCompleted = true;
        });

        yield return new WaitUntil(() => bAudioBankCompleted);

        try
        {
            // Reading Instance makes the FMOD runtime manager exist before banks are loaded; any
            // exception is logged so the coroutine still goes on to load banks.
            RuntimeManager runtimeManager = RuntimeManager.Instance;
        }
        catch (Exception ex)
        {
            Debug.LogError(ex.ToString());
        }

        yield return UnitySingleton<AudioBankLoader>.Instance.LoadLoadingBanksAsync();

        //Hack to make sure we wait for the banks to load the load task causes issues and we sometimes miss the banks becoming loaded
        yield return fmodDelay;
        while (UnitySingleton<AudioBankLoader>.Instance.IsLoading())
        {
            yield return null;
        }
        yield return fmodDelay;

        bFmodLoadingCompleted = true;
    }

    private IEnumerator SplashScreen()
    {
        while (!UnityEngine.Rendering.SplashScreen.isFinished)
        {
            yield return null;
        }

        // The custom splash only starts once LoadFMODLoading has finished.
        while (!bFmodLoadingCompleted)
        {
            yield return null;
        }

        // With no manager assigned the splash step is skipped and bSplashScreenDone is still set,
        // so the load chain is not blocked.
        if (splashScreenManager)
        {
            yield return splashScreenManager.RunSplashScreen();
        }

        bSplashScreenDone = true;
    }

}
