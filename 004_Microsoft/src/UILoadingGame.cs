/*
 * Shows the loading screen and fills it with a background prefab chosen for the current server
 * game type and holiday. The choice comes from the UILoadingMode components among its children,
 * and it is made again every time the game type changes. The chosen prefab is created as an
 * Addressables instance under holder. When a new instance finishes loading, the older instances
 * are released, and OnDestroy releases whatever remains.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

using System.Collections.Generic;

public class UILoadingGame : UIElement
{
    [SerializeField] private RectTransform holder = null;
    /// <summary>
    /// Instances that have been requested, oldest first. The last entry is the most recent request.
    /// </summary>
    private List<AsyncOperationHandle<GameObject>> handles = new List<AsyncOperationHandle<GameObject>>();

    private GameObject previousSelected = null;
    /// <summary>
    /// Prefab that was last requested. Asking for the same asset again does nothing.
    /// </summary>
    private AssetReference currentLoadedRef = null;

    private UILoadingMode[] loadingModes;

    protected override void Awake()
    {
        base.Awake();

        loadingModes = GetComponentsInChildren<UILoadingMode>();
        GameInstanceMode.onServerTypeGameChanged += OnServerTypeGameChanged;

        // The current type is applied at once, so the screen has a background before any change
        // event fires.
        OnServerTypeGameChanged(GameInstanceMode.GetServerTypeGame());
    }

    private void OnDestroy()
    {
        GameInstanceMode.onServerTypeGameChanged -= OnServerTypeGameChanged;

        for (int i = 0; i < handles.Count; ++i)
        {
            if(!handles[i].IsValid())
            {
                continue;
            }

            Addressables.ReleaseInstance(handles[i]);
        }
        handles.Clear();
    }

    private void OnServerTypeGameChanged(ServerTypeGame typeGame)
    {
        var currentMode = default(UILoadingModeData);
        bool bFoundMode = false;

        var cHoliday = WobblyHolidayScriptableObject.GetCurrentHoliday();

        foreach (var loadingMode in loadingModes)
        {
            UILoadingModeData data;
            if(loadingMode.GetLoadingScreen(out data, typeGame, cHoliday))
            {
                // The first match is taken. A later match replaces it while the current one has no
                // specific game mode or no specific holiday. For example, a first match of (None,
                // None) followed by (Race, Christmas) ends on (Race, Christmas), which no later
                // match can then replace.
                if (!bFoundMode)
                {
                    currentMode = data;
                    bFoundMode = true;
                }

                // Replace the current mode while it is only a default one.
                if (currentMode.gameMode == ServerTypeGame.None || currentMode.holiday == WobblyHoliday.None)
                {
                    currentMode = data;
                }
            }
        }

        if (bFoundMode)
        {
            SetLoadingScreen(currentMode.loadingPrefab);
        }
    }

    public override void Show()
    {
        // Repeated Show or Hide calls are ignored, so the base class only sees actual state
        // changes.
        if (IsShowing())
        {
            return;
        }

        base.Show();
    }

    public override void Hide()
    {
        if (!IsShowing())
        {
            return;
        }

        base.Hide();
    }

    public void SetLoadingScreen(AssetReference loadingScreenPrefab)
    {
        if (loadingScreenPrefab == null || !loadingScreenPrefab.RuntimeKeyIsValid())
        {
            return;
        }

        if (currentLoadedRef != null && currentLoadedRef.RuntimeKeyIsValid() &&
            currentLoadedRef.AssetGUID == loadingScreenPrefab.AssetGUID)
        {
            return;
        }

        currentLoadedRef = loadingScreenPrefab;
        var handle = Addressables.InstantiateAsync(loadingScreenPrefab, holder);
        if (handle.IsValid())
        {
            // When this load completes, every handle except the last one in the list is released.
            // With [A, B, C], the completion of B releases A and B and leaves only C, the latest
            // request.
            handle.Completed += (x) =>
            {
                // If we have loaded another background, unload the old one.
                for (int i = handles.Count - 2; i >= 0; --i)
                {
                    if (handles[i].IsValid())
                    {
                        Addressables.ReleaseInstance(handles[i]);
                    }

                    handles.RemoveAt(i);
                }
            };
        }

        handles.Add(handle);
    }
}
