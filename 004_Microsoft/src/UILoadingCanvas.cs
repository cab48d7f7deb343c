/*
 * Keeps one loading screen on show while any caller still holds a request on it. Callers register
 * a handle with ShowLoadingScreen, and a single coroutine serves the queue front first. For each
 * front handle it shows the screen, starts or stops loading music as that handle allows, and polls
 * it until it reports done twice, a second apart, then drops it. When the queue empties, music
 * stops, the screen hides and the coroutine reference is cleared, so the next request starts a new
 * one.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.AddressableAssets;

using HawkNetworking;

[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.FindOrCreate, false, "Prefabs/UI/Loading-Canvas", false, true)]
public class UILoadingCanvas : UnitySingleton<UILoadingCanvas>, IUIElement
{
    [SerializeField] private GameObject blackGameObject = null;
    [SerializeField] private UILoadingGame uILoadingGame = null;

    public Action onLoadingScreenShow = null;
    public Action onLoadingScreenHide = null;

    /// <summary>
    /// Ordered queue in which only index 0 is polled, so a later request is served only once every
    /// one ahead of it is done or hidden.
    /// </summary>
    private List<LoadingHandle> loadingHandles = new List<LoadingHandle>();
    private bool bPlayingLoadingMusic = false;
    /// <summary>
    /// Non-null while UpdateLoading runs; it stops a second coroutine from starting.
    /// </summary>
    private Coroutine loadingCoroutine = null;

    protected override void Awake()
    {
        base.Awake();

        if (uILoadingGame)
        {
            // The black backdrop and the public show and hide events follow the loading game's own
            // show and hide. They are wired before ForceHide puts it in its hidden state at start.
            uILoadingGame.onShow += () =>
            {
                if (blackGameObject)
                {
                    blackGameObject.SetActive(true);
                }

                onLoadingScreenShow?.Invoke();
            };
            uILoadingGame.onHide += () =>
            {
                if (blackGameObject)
                {
                    blackGameObject.SetActive(false);
                }

                onLoadingScreenHide?.Invoke();
            };
            uILoadingGame.ForceHide();
        }
    }
    
    /// <summary>
    /// A handle already queued is removed and re-added at the back with its new check and music
    /// flag, so one owner never holds two entries.
    /// </summary>
    public void ShowLoadingScreen(object handle, Func<bool> loadFuc = null, bool bPlayLoadingMusic = true)
    {
        // Check if handle was already given to us, and remove it.
        for(int i = 0; i < loadingHandles.Count; ++i)
        {
            if (loadingHandles[i].IsHandle(handle))
            {
                loadingHandles.RemoveAt(i);
                break;
            }
        }

        // Register the new handle and start the show screen coroutine
        var loadingHandle = new LoadingHandle(handle, loadFuc, bPlayLoadingMusic);
        loadingHandles.Add(loadingHandle);

        if (loadingCoroutine == null)
        {
            loadingCoroutine = StartCoroutine(UpdateLoading());
        }
    }

    /// <summary>
    /// Drops the last entry for this owner, and an unknown handle is ignored. If the dropped entry
    /// was the front one, the running coroutine moves on to the next, and an empty queue lets it
    /// hide the screen.
    /// </summary>
    public void HideLoadingScreen(object handle)
    {
        for (int i = loadingHandles.Count - 1; i >= 0; --i)
        {
            if (loadingHandles[i].IsHandle(handle))
            {
                loadingHandles.RemoveAt(i);
                break;
            }
        }
    }

    private IEnumerator UpdateLoading()
    {
        // Without a loading game the coroutine ends at once, and loadingCoroutine is left set.
        if (!uILoadingGame)
        {
            yield break;
        }

        var waitSecond = new WaitForSeconds(1.0f);
        var waitMiliSecond = new WaitForSeconds(0.1f);

        while (loadingHandles.Count > 0)
        {
            var loadingHandle = loadingHandles[0];

            bool bShouldPlayLoadingMusic = loadingHandle.IsMusicAllowed();
            // Music is judged from the front handle on each pass. A handle that forbids music
            // stops music already playing, while one that allows it calls PlayLoadingMusic again
            // on every pass, roughly each 0.1 s.
            if (bPlayingLoadingMusic && !bShouldPlayLoadingMusic)
            {
                bPlayingLoadingMusic = false;
                UnitySingleton<LoadingMusicManager>.Instance.StopLoadingMusic();
            }
             
            if (bShouldPlayLoadingMusic)
            {
                bPlayingLoadingMusic = true;
                UnitySingleton<LoadingMusicManager>.Instance.PlayLoadingMusic();
            }

            // Ensure show.
            uILoadingGame.Show();
            
            // Ensure we give at least a bit of time for the fade to start.
            yield return waitMiliSecond; 

            // Wait for a delay before removing loading screen.
            if (loadingHandle.Invoke())
            {
                // A done handle must still report done after one more second before it leaves the
                // queue, and a check that turns false again keeps the screen up. Example: a check
                // that is already true keeps the screen up for about 1.1 s.
                yield return waitSecond;

                // The front is compared again because HideLoadingScreen or a repeated
                // ShowLoadingScreen may have removed or replaced this handle during the waits. In
                // that case nothing is removed here, and the new front is polled on the next pass.
                if(loadingHandle.Invoke() && 
                    loadingHandles.Count > 0 && loadingHandles[0] == loadingHandle)
                {
                    loadingHandles.RemoveAt(0);
                }
            }
        }

        if (bPlayingLoadingMusic)
        {
            bPlayingLoadingMusic = false;
            UnitySingleton<LoadingMusicManager>.Instance.StopLoadingMusic();
        }

        uILoadingGame.Hide();
        loadingCoroutine = null;
    }

    public void ShowLoadingScreenTillScenesNetworkAndLoadingHasFinished(object handle, bool bPlayLoadingMusic = true)
    {
        var networkManager = HawkNetworkManager.DefaultInstance;
        // Captured by the check below and reset on every poll while anything is still loading, so
        // it holds the last time loading was seen unfinished.
        var timeSinceLoadingCompleted = Time.time;

        ShowLoadingScreen(handle, () =>
        {

            if (!UnitySingleton<PersistentContentManager>.Instance.IsLoaded())
            {
                timeSinceLoadingCompleted = Time.time;
                return false;
            }
            
            if (!HawkSceneManager.HasFinishedAllSceneAsyncLoading())
            {
                timeSinceLoadingCompleted = Time.time;
                return false;
            }

            if (UnitySingleton<AudioBankLoader>.Instance && UnitySingleton<AudioBankLoader>.Instance.IsLoading())
            {
                timeSinceLoadingCompleted = Time.time;
                return false;
            }

            // Wait a bit after loading has completed.
            if (Time.time - timeSinceLoadingCompleted < 0.5f)
            {
                // Example: if the last unfinished poll was at 10.0 s, the check first passes at
                // 10.5 s, and UpdateLoading then adds its own one-second confirmation.
                return false;
            }

            // Do not delay for non networked games.
            if (!networkManager || !networkManager.IsConnected())
            {
                // Offline, or with no network manager, local loading alone decides.
                return true;
            }

            // Once we have finished registering network objects and finished instantiating scene networked objects, start the game.
            if (networkManager.HasFlushed() && networkManager.HasFinishedRegisteringNetworkObjects())
            {
                return true;
            }

            return false;

        }, bPlayLoadingMusic);
    }

    public void SetLoadingScreen(AssetReference loadingScreenPrefab)
    {
        if (uILoadingGame)
        {
            uILoadingGame.SetLoadingScreen(loadingScreenPrefab);
        }
    }

    /// <summary>
    /// Reports false when no canvas instance is found; otherwise it asks whether the loading game
    /// is showing.
    /// </summary>
    private static bool ModIsShowingLoading()
    {
        if (!UnitySingleton<UILoadingCanvas>.Instance)
        {
            return false;
        }

        return UnitySingleton<UILoadingCanvas>.Instance.IsShowingLoading();
    }

    public bool IsShowingLoading()
    {
        if (!uILoadingGame)
        {
            return false;
        }

        return uILoadingGame.IsShowing();
    }

    /// <summary>
    /// Visibility of this canvas object itself, as opposed to IsShowingLoading, which asks the
    /// loading game. Show and Hide do nothing when the object is already in the requested state.
    /// </summary>
    public virtual bool IsShowing()
    {
        return gameObject.activeInHierarchy;
    }

    public virtual void Show()
    {
        if (IsShowing())
        {
            return;
        }

        gameObject.SetActive(true);
    }

    public virtual void Hide()
    {
        if (!IsShowing())
        {
            return;
        }

        gameObject.SetActive(false);
    }

    public virtual void Toggle()
    {
        if (IsShowing())
        {
            Hide();
            return;
        }

        Show();
    }
}
