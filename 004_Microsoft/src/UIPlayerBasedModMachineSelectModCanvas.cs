/*
 * The mod machine's list panel. Each time it is shown or refreshed, it pages through every Steam
 * Workshop item the local user is subscribed to. It keeps items whose install folder holds exactly
 * one .wobblymod file and builds one option for each. Choosing an option sets up a lobby switch to
 * that mod id through the safety-tip check and closes the panel. The test button loads a local mod
 * file through a file browser, and the upload button opens the sibling upload panel. Options are
 * held in currentOptions, destroyed on hide, refresh and destroy, and their controller navigation
 * is rebuilt after each population.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Steamworks;
using Steamworks.Ugc;
using System.Linq;
using System.IO;
using System.Collections;
using System.Threading.Tasks;

public class UIPlayerBasedModMachineSelectModCanvas : UIPlayerBasedCanvas
{
    [SerializeField] private RectTransform content = default;
    [SerializeField] private UIPlayerBasedModMachineOption modOptionPrefab = default;
    [SerializeField] private GameObject loadingScreen = default;
    [SerializeField] private Button backButton = default;
    [SerializeField] private Button uploadButton = default;
    [SerializeField] private Button testModButton = default;

    /// <summary>
    /// This is true while Populate is awaiting Workshop pages, and a second Populate call in that
    /// time does nothing.
    /// </summary>
    private bool bPopulating;
    /// <summary>
    /// Set through Show by the parent canvas and called with this panel's player on exit.
    /// </summary>
    private System.Action<PlayerController> requestExit;

    private UIPlayerBasedModMachineCanvas modMachineCanvas;

    /// <summary>
    /// Holds the options from the latest population in display order, and that order drives the up
    /// and down navigation.
    /// </summary>
    private List<UIPlayerBasedModMachineOption> currentOptions = new List<UIPlayerBasedModMachineOption>();

    protected override void Awake()
    {
        base.Awake();

        if (uploadButton)
        {
            uploadButton.onClick.AddListener(OnUploadButtonClicked);
        }

        if (backButton)
        {
            backButton.onClick.AddListener(OnBackButtonClicked);
        }

        if (testModButton)
        {
            testModButton.onClick.AddListener(OnTestModButtonClicked);
        }
    }

    public void Show(UIPlayerBasedModMachineCanvas modMachineCanvas, System.Action<PlayerController> requestExit)
    {
        this.modMachineCanvas = modMachineCanvas;
        this.requestExit = requestExit;

        Show();
    }

    public override void Show()
    {
        base.Show();

        // Every show fetches the list from Steam again, so it reflects changes to the
        // subscriptions.
        Populate();
    }

    public override void Hide()
    {
        base.Hide();

        // Options are destroyed on hide, so reopening the panel starts from an empty list.
        ClearAndUnloadOptions();
    }

    private void OnTestModButtonClicked()
    {
        // With more than one player connected, the user must first confirm in a yes/no prompt, and
        // only yes runs the test. If no error data asset is returned, nothing happens.
        if (HawkNetworking.HawkNetworkManager.DefaultInstance.GetCurrentPlayerCount() > 1)
        {
            WobblyNetworkErrorData errorData = UnitySingleton<PersistentContentManager>.Instance.GetErrorData();
            if (errorData)
            {
                UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt(errorData.testingMod.title.GetLocalizedString(), errorData.testingMod.description.GetLocalizedString(), new PromptButtonAction[]
                {
                    new PromptButtonAction(errorData.ui_yes.GetLocalizedString(), TestMod_Internal),
                    new PromptButtonAction(errorData.ui_no.GetLocalizedString(), null)
                });
            }
        }
        else
        {
            TestMod_Internal();
        }
    }

    private void TestMod_Internal()
    {
        StartCoroutine(TestCall());
    }

    private static IEnumerator TestCall()
    {
        // Limits the picker to .wobblymod files and hides the all-files filter.
        SimpleFileBrowser.FileBrowser.SetFilters(false, new SimpleFileBrowser.FileBrowser.Filter("Mods", ".wobblymod"));
        // Waits until the user picks a single file or cancels.
        yield return SimpleFileBrowser.FileBrowser.WaitForLoadDialog(SimpleFileBrowser.FileBrowser.PickMode.Files, false, null, null, "Select a mod", "Select");

        // Only a successful pick with a non-empty first path is sent to the lobby for testing.
        if(SimpleFileBrowser.FileBrowser.Success && SimpleFileBrowser.FileBrowser.Result != null && SimpleFileBrowser.FileBrowser.Result.Length > 0 && !string.IsNullOrEmpty(SimpleFileBrowser.FileBrowser.Result[0]))
        {
            string absoluteFilePath = SimpleFileBrowser.FileBrowser.Result[0];
            UnitySingleton<ArcadeInstance>.Instance.GetLobbyInstance().ServerTestAMod(absoluteFilePath);
        }
    }

    private void OnUploadButtonClicked()
    {
        if (modMachineCanvas)
        {
            // The back button's GameObject is passed on as previousSelected.
            modMachineCanvas.ShowUploadUI(backButton.gameObject);
        }
    }

    private void OnBackButtonClicked()
    {
        Exit();
    }

    private void OnDestroy()
    {
        ClearAndUnloadOptions();
    }

    /// <summary>
    /// Clearing first removes the old options even when a population is already running and this
    /// Populate call is skipped.
    /// </summary>
    public void Refresh()
    {
        ClearAndUnloadOptions();
        Populate();
    }

    /// <summary>
    /// Callers do not wait for this method. After each await it continues on Unity's main thread,
    /// so it can create objects there.
    /// </summary>
    private async void Populate()
    {
        if (!bPopulating)
        {
            OnStartedPopulating();

            bPopulating = true;

            ClearAndUnloadOptions();

            Query query = Query.All;
            // Limits the query to items the signed-in Steam user is subscribed to.
            query = query.WhereUserSubscribed(SteamClient.SteamId);

            bool bMoreThanOnePage = true;
            int pageNumber = 0;
            int numberOfResults = 0;

            List<Item> items = new List<Item>();

            // The pre-increment makes the first request page 1. The loop ends when the running
            // count reaches TotalCount or a page returns no value. For example, with a TotalCount
            // of 120 and 50 results per page, the counts after pages 1, 2 and 3 are 50, 100 and
            // 120, so the loop stops.
            while (bMoreThanOnePage)
            {
                Task<ResultPage?> queryTask = query.GetPageAsync(++pageNumber);
                await queryTask;

                if (!queryTask.Result.HasValue)
                {
                    break;
                }

                numberOfResults += queryTask.Result.Value.ResultCount;
                bMoreThanOnePage = numberOfResults < queryTask.Result.Value.TotalCount;

                items.AddRange(queryTask.Result.Value.Entries);
            }

            // Clears again just before building, so the list holds only this run's options.
            ClearAndUnloadOptions();

            foreach (Item item in items)
            {
                string directory = item.Directory;
                // Items with no install directory are skipped without logging.
                if (!string.IsNullOrEmpty(directory))
                {
                    // Exactly one .wobblymod file is required. With none or several, the item is
                    // logged as an error and skipped.
                    if (Directory.GetFiles(directory, "*.wobblymod").Length != 1)
                    {
                        Debug.LogError("Mod: " + item.Title + " either has no or more then 1 mod file");

                        continue;
                    }

                    UIPlayerBasedModMachineOption instance = Instantiate(modOptionPrefab, content, false);
                    instance.onOptionClicked += OnOptionClicked;
                    // The Steam item id is passed as text and becomes the mod id returned on
                    // click, and the preview URL starts the icon download.
                    instance.Set(item.Id.ToString(), item.PreviewImageUrl, item.Title, item.Description);

                    currentOptions.Add(instance);

                    if (!bPopulating)
                    {
                        OnFinishedPopulating();
                        return;
                    }
                }
            }

            // Releases the guard so the next Show or Refresh can populate again, then hides the
            // loading screen and rebuilds navigation.
            bPopulating = false;

            if (!bPopulating)
            {
                OnFinishedPopulating();
            }
        }
    }

    private void OnOptionClicked(UIPlayerBasedModMachineOption option, string modid)
    {
        if (UnitySingleton<ArcadeInstance>.Instance)
        {
            ArcadeLobbyInfoInstance lobbyInfo = UnitySingleton<ArcadeInstance>.Instance.GetLobbyInstance();
            if (lobbyInfo)
            {
                // The switch to lobby mode with this mod id is passed as the first callback, and
                // the second does nothing. Exit below runs right away without waiting for either
                // callback.
                ModManager.CheckShowModSafetyTip(() =>
                {
                    lobbyInfo.ServerSetArcadeMode(ArcadeMode.Lobby, modid);
                }, () => { });

                Exit();
            }
        }
    }

    private void Exit()
    {
        // Hides first, which destroys the options, then reports the exit with this panel's player.
        Hide();

        requestExit?.Invoke(GetPlayerController());
    }

    private void OnStartedPopulating()
    {
        if (loadingScreen)
        {
            loadingScreen.SetActive(true);
        }
    }

    private void OnFinishedPopulating()
    {
        if (loadingScreen)
        {
            loadingScreen.SetActive(false);
        }

        SetupControllerSupport();
    }

    /// <summary>
    /// Links the options as a vertical list. Each one moves up and down to its neighbours, the ends
    /// fall back to the back button, and left and right are cleared. For example, with three
    /// options, option 0 goes up to back and down to option 1, and option 2 goes down to back.
    /// </summary>
    private void SetupControllerSupport()
    {
        for (int i = 0; i < currentOptions.Count; i++)
        {
            Button currentButton = GetOption(i)?.GetButton();
            Button upButton = GetOption(i - 1)?.GetButton();
            Button downButton = GetOption(i + 1)?.GetButton();

            if (!upButton)
            {
                upButton = backButton;
            }

            if (!downButton)
            {
                downButton = backButton;
            }

            if (currentButton)
            {
                Navigation buttonNavigation = currentButton.navigation;
                buttonNavigation.mode = Navigation.Mode.Explicit;

                buttonNavigation.selectOnLeft = null;
                buttonNavigation.selectOnRight = null;
                buttonNavigation.selectOnUp = upButton;
                buttonNavigation.selectOnDown = downButton;

                currentButton.navigation = buttonNavigation;
            }
        }

        // All three bottom buttons get the same links, up to the last option and down to the
        // first. Their left and right links are left as they were.
        SetupBottomButton(backButton);
        SetupBottomButton(testModButton);
        SetupBottomButton(uploadButton);
    }

    private void SetupBottomButton(Button button)
    {
        if (!button)
        {
            return;
        }

        Navigation buttonNavigation = button.navigation;
        buttonNavigation.mode = Navigation.Mode.Explicit;

        buttonNavigation.selectOnUp = GetOption(currentOptions.Count - 1)?.GetButton();
        buttonNavigation.selectOnDown = GetOption(0)?.GetButton();

        button.navigation = buttonNavigation;
    }

    private UIPlayerBasedModMachineOption GetOption(int index)
    {
        // Out-of-range indices give null, so edge lookups fall back to the back button.
        if (index < 0 || index >= currentOptions.Count)
        {
            return null;
        }

        return currentOptions[index];
    }

    private void ClearAndUnloadOptions()
    {
        foreach(UIPlayerBasedModMachineOption option in currentOptions)
        {
            if (option)
            {
                // Destroy takes effect at the end of the frame, while the list is emptied at once.
                Destroy(option.gameObject);
            }
        }

        currentOptions.Clear();
    }
}

/// <summary>
/// A value type holding a display label, a mod id and an optional Steam Workshop item, all set
/// together by the constructor.
/// </summary>
public struct ModIdOption
{
    public string displayText;
    public string modid;
    public Item? item;

    public ModIdOption(string displayText, string modid, Item? item)
    {
        this.displayText = displayText;
        this.modid = modid;
        this.item = item;
    }
}
