/*
 * Publishes the single mod file placed in the mod upload folder to the Steam Workshop, either as a
 * new item or as an update to one the user already published. Opening the canvas through
 * Show(GameObject) resets the options and pages through the user's published items into a dropdown
 * whose entry 0 stands for a new mod. Picking an existing entry copies that item's title,
 * description, preview image and visibility into the form. The upload button checks the folder,
 * resets the arcade mode, then builds and submits a Steamworks editor before subscribing to and
 * downloading the result. Overlapping async work shares one loading screen through a list of
 * handles used as a counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Steamworks.Ugc;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Networking;
using UnityEngine.UI;
using Item = Steamworks.Ugc.Item;

public class UIPlayerBasedModMachineUploadModCanvas : UIPlayerBasedCanvas
{
    /// <summary>
    /// The value order matches the localized choice array in SetupVisiblityOption, because the
    /// selection row reports a plain index that is cast straight back to this enum.
    /// </summary>
    private enum ModUploadVisiblity
    {
        Public,
        FriendsOnly,
        Private
    }

    [SerializeField] private Button backButton;
    [SerializeField] private Button uploadButton;


    [SerializeField] private TMP_Dropdown modidDropdown;
    [SerializeField] private GameObject loadingScreen;
    [SerializeField] private TMP_InputField modTitleField;
    [SerializeField] private TMP_InputField modTitleDescription;
    [SerializeField] private RawImage modImage;
    [SerializeField] private UIPlayerBasedModMachineProgress uploadProgressBar;
    [SerializeField] private UIPlayerBasedModMachineProgress downloadingUploadedProgressBar;
    [SerializeField] private Button selectImageButton;
    [SerializeField] private TextMeshProUGUI uploadInfoText;
    [SerializeField] private RectTransform optionsContent;
    [SerializeField] private UIPlayerBasedModMachineUploadModSelection selectionPrefab;
    [SerializeField] private TextMeshProUGUI changeLogText;

    /// <summary>
    /// Holds what was selected before the canvas opened; Hide restores it once and then clears it.
    /// </summary>
    private GameObject previousSelected;
    /// <summary>
    /// Indexed the same way as the dropdown entries; entry 0 is the new-mod option with no item,
    /// and each later entry carries its Workshop item.
    /// </summary>
    private List<ModIdOption> modidOptionsData;
    /// <summary>
    /// Each StartLoading adds one entry and each StopLoading removes one, so the same object added
    /// three times needs three removals before the loading screen hides.
    /// </summary>
    private readonly List<object> loadingHandles = new List<object>();
    private readonly List<UIPlayerBasedModMachineUploadModSelection> options = new List<UIPlayerBasedModMachineUploadModSelection>();
    /// <summary>
    /// Only the file picker sets this; it is the preview file sent with the upload and stays null
    /// if no image was picked.
    /// </summary>
    private string imagePath;
    /// <summary>
    /// Kept so that a newer image request can stop the one still running.
    /// </summary>
    private Coroutine downloadImageCoroutine;
    private Coroutine pickImageCoroutine;
    private ModUploadVisiblity modUploadVisiblity;

    /// <summary>
    /// Every serialized reference is checked before use, so an unassigned one is skipped instead of
    /// throwing; both progress bars start hidden.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        if (backButton)
        {
            backButton.onClick.AddListener(OnBackButtonClicked);
        }

        if (uploadButton)
        {
            uploadButton.onClick.AddListener(OnUploadButtonClicked);
        }

        if (loadingScreen)
        {
            loadingScreen.SetActive(false);
        }

        if (modidDropdown)
        {
            modidDropdown.onValueChanged.AddListener(OnModIDDropdownValueChanged);
        }

        if (uploadProgressBar)
        {
            uploadProgressBar.ForceHide();
        }

        if (downloadingUploadedProgressBar)
        {
            downloadingUploadedProgressBar.ForceHide();
        }


        if (selectImageButton)
        {
            selectImageButton.onClick.AddListener(OnSelectImageButtonClicked);
        }
    }

    private void OnDestroy()
    {
        SimpleFileBrowser.FileBrowser.HideDialog(false);
    }

    private void OnSelectImageButtonClicked()
    {
        if (pickImageCoroutine != null)
        {
            StopCoroutine(pickImageCoroutine);
        }

        pickImageCoroutine = StartCoroutine(UserSelectedImage());
    }

    /// <summary>
    /// The loading handle is held while the dialog is open, and only .png, .jpg and .jpeg files are
    /// offered.
    /// </summary>
    private IEnumerator UserSelectedImage()
    {
        StartLoading(this);
        SimpleFileBrowser.FileBrowser.SetFilters(false,
            new SimpleFileBrowser.FileBrowser.Filter("Images", ".png", ".jpg", ".jpeg"));
        yield return SimpleFileBrowser.FileBrowser.WaitForLoadDialog(
            SimpleFileBrowser.FileBrowser.PickMode.Files,
            false,
            null,
            null,
            "Select an image",
            "Select"
        );

        // Cleared before reading the result, so a cancelled dialog also drops any path picked
        // earlier.
        imagePath = null;
        if (SimpleFileBrowser.FileBrowser.Success)
        {
            if (SimpleFileBrowser.FileBrowser.Result != null && SimpleFileBrowser.FileBrowser.Result.Length > 0 &&
                !string.IsNullOrEmpty(SimpleFileBrowser.FileBrowser.Result[0]))
            {
                imagePath = SimpleFileBrowser.FileBrowser.Result[0];
                if (downloadImageCoroutine != null)
                {
                    // The stopped coroutine never reaches its own StopLoading, so its handle is
                    // released here to keep the count balanced.
                    StopLoading(this);
                    StopCoroutine(downloadImageCoroutine);
                }

                // The chosen local file is shown through the same loader used for Workshop preview
                // URLs.
                downloadImageCoroutine = StartCoroutine(DownloadImage((imagePath)));
            }
        }

        StopLoading(this);
    }

    /// <summary>
    /// Exactly one file must sit directly in the upload folder, and its extension must be
    /// .wobblymod. A folder holding mod.wobblymod and readme.txt gives a length of 2 and shows the
    /// error, and so does an empty folder.
    /// </summary>
    private void OnUploadButtonClicked()
    {
        string[] allModFiles = Directory.GetFiles(UnitySingleton<ModManager>.Instance.GetModUploadPath());
        bool shouldShowError = false;
        if (allModFiles.Length != 1)
        {
            shouldShowError = true;
        }
        else
        {
            FileInfo fileInfo = new FileInfo(allModFiles[0]);
            // Extension keeps the leading dot and the comparison is case-sensitive, so a file
            // ending in .WOBBLYMOD fails this check.
            if (fileInfo.Extension != ".wobblymod")
            {
                shouldShowError = true;
            }
        }

        if (shouldShowError)
        {
            string prompt_title_error =
                LocalizationSettings.StringDatabase.GetLocalizedString("General", "UI_Error");
            string prompt_ok =
                LocalizationSettings.StringDatabase.GetLocalizedString("General", "UI_Ok");
            string prompt_title_moreThen1mod = LocalizationSettings.StringDatabase.GetLocalizedString("Arcade",
                "Arcade_ModMachine_ModUploadError_MoreThen1Mod");

            GetPlayerBasedUI().GetUIPromptCanvas().ShowPrompt(prompt_title_error,
                prompt_title_moreThen1mod + " " + UnitySingleton<ModManager>.Instance.GetModUploadPath(),
                new[]
                {
                    new PromptButtonAction(prompt_ok, null)
                });
            return;
        }

        // When a lobby instance exists, its arcade mode is set to None before the upload starts.
        ArcadeLobbyInfoInstance instance = UnitySingleton<ArcadeInstance>.Instance.GetLobbyInstance();
        if (instance)
        {
            instance.ServerSetArcadeMode(ArcadeMode.None);
        }

        UploadMod_Steam();
    }

    private void ClearOptions()
    {
        foreach (var option in options)
        {
            Destroy(option.gameObject);
        }

        options.Clear();
    }

    private void PopulateOptions(ModIdOption option)
    {
        ClearOptions();
        SetupVisiblityOption(option);
    }

    /// <summary>
    /// Visibility defaults to Public and keeps that value for the new-mod entry. For an existing
    /// item, the flags are tested in the order public, friends-only, private. An item with none of
    /// them set stays Public.
    /// </summary>
    private void SetupVisiblityOption(ModIdOption option)
    {
        modUploadVisiblity = ModUploadVisiblity.Public;
        if (option.item.HasValue)
        {
            if (option.item.Value.IsPublic)
            {
                modUploadVisiblity = ModUploadVisiblity.Public;
            }
            else if (option.item.Value.IsFriendsOnly)
            {
                modUploadVisiblity = ModUploadVisiblity.FriendsOnly;
            }
            else if (option.item.Value.IsPrivate)
            {
                modUploadVisiblity = ModUploadVisiblity.Private;
            }
        }

        string selectionText = LocalizationSettings.StringDatabase.GetLocalizedString("Arcade",
            "Arcade_ModMachine_ModUpload_Option_Visibility");

        string[] classSelection = new[]
        {
            LocalizationSettings.StringDatabase.GetLocalizedString("Arcade",
                "Arcade_ModMachine_ModUpload_Option_Visibility_Public"),
            LocalizationSettings.StringDatabase.GetLocalizedString("Arcade",
                "Arcade_ModMachine_ModUpload_Option_Visibility_FriendsOnly"),
            LocalizationSettings.StringDatabase.GetLocalizedString("Arcade",
                "Arcade_ModMachine_ModUpload_Option_Visibility_Private"),
        };


        // The callback writes straight to the field that UploadMod_Steam reads when it builds the
        // editor.
        CreateOption(selectionText, (int)modUploadVisiblity, classSelection,
            x =>
            {
                modUploadVisiblity = (ModUploadVisiblity)x;
            });
    }

    /// <summary>
    /// Does nothing when either the content parent or the prefab is unassigned, so no row is
    /// tracked in that case.
    /// </summary>
    private void CreateOption(string title, int currentIndex, string[] selections, Action<int> onChanged)
    {
        if (optionsContent && selectionPrefab)
        {
            UIPlayerBasedModMachineUploadModSelection option
                = Instantiate(selectionPrefab, optionsContent);
            if (option)
            {
                options.Add(option);
                option.Set(title, currentIndex, selections, onChanged);
            }
        }
    }

    /// <summary>
    /// Runs the whole upload sequence: build the editor, submit it with progress, handle the
    /// agreement or error result, and on success subscribe to and download the item. It then hides
    /// the loading state, refreshes the parent canvas and closes.
    /// </summary>
    private async void UploadMod_Steam()
    {
        StartLoading(this);
        DirectoryInfo modDirectory = new DirectoryInfo(UnitySingleton<ModManager>.Instance.GetModUploadPath());

        // Dropdown index 0 is the new-mod entry, so any higher index means updating the item
        // stored at that index.
        bool isUpdatingExistingMod = modidDropdown.value > 0;
        string title = modTitleField.text;
        string description = modTitleDescription.text;


        Editor editor;
        if (isUpdatingExistingMod)
        {
            ModIdOption option = modidOptionsData[modidDropdown.value];
            Item item = option.item.Value;
            ulong id = item.Id;
            editor = new Editor(id);
        }
        else
        {
            editor = Editor.NewCommunityFile;
        }


        editor = editor.WithTitle(title);
        editor = editor.WithDescription(description);
        // The whole upload directory is sent as content, not only the single file checked earlier.
        editor = editor.WithContent(modDirectory);
        editor = editor.WithPreviewFile(imagePath);
        editor = editor.WithChangeLog(changeLogText.text);

        switch (modUploadVisiblity)
        {
            case ModUploadVisiblity.Public:
                editor = editor.WithPublicVisibility();
                break;
            case ModUploadVisiblity.FriendsOnly:
                editor = editor.WithFriendsOnlyVisibility();
                break;
            case ModUploadVisiblity.Private:
                editor = editor.WithPrivateVisibility();
                break;
        }


        // The progress bar is passed as the progress receiver and shown once the submit task has
        // started.
        Task<PublishResult> uploadTask = editor.SubmitAsync(uploadProgressBar);
        uploadProgressBar.Show();
        PublishResult publishResult = await uploadTask;

        // Opens the agreement page in the Steam overlay and shows a prompt. The later error branch
        // skips its own prompt in this case, so the user sees only one.
        if (publishResult.NeedsWorkshopAgreement)
        {
            Debug.LogError("Needs workshop agreement");

            string prompt_title_error =
                LocalizationSettings.StringDatabase.GetLocalizedString("General", "UI_Error");
            string prompt_ok =
                LocalizationSettings.StringDatabase.GetLocalizedString("General", "UI_Ok");
            string prompt_title_mod_needs_workshop_agreement =
                LocalizationSettings.StringDatabase.GetLocalizedString("Arcade",
                    "Arcade_ModMachine_ModUpload_AcceptWorkshopAgreement");


            Steamworks.SteamFriends.OpenWebOverlay(
                "https://steamcommunity.com/sharedfiles/workshoplegalagreement");

            UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt(prompt_title_error,
                prompt_title_mod_needs_workshop_agreement,
                new[]
                {
                    new PromptButtonAction(prompt_ok, null)
                });
        }

        uploadProgressBar.Hide();

        if (publishResult.Result != Steamworks.Result.OK)
        {
            if (!publishResult.NeedsWorkshopAgreement)
            {
                string prompt_title_error =
                    LocalizationSettings.StringDatabase.GetLocalizedString("General", "UI_Error");
                string prompt_ok =
                    LocalizationSettings.StringDatabase.GetLocalizedString("General", "UI_Ok");

                UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt(prompt_title_error,
                    publishResult.Result.ToString(),
                    new[]
                    {
                        new PromptButtonAction(prompt_ok, null)
                    });
            }

            Debug.LogError("Error publishing mod " + publishResult.Result);
        }
        else
        {
            downloadingUploadedProgressBar.Show();

            // If the published item cannot be fetched, the subscribe and download steps are
            // skipped.
            Item? uploadedModItem = await Item.GetAsync(publishResult.FileId);
            if (uploadedModItem != null)
            {
                await uploadedModItem.Value.Subscribe();
                await uploadedModItem.Value.DownloadAsync(
                    downloadingUploadedProgressBar.SetProgressValue);
            }
        }

        // Runs after both success and failure, so the form always closes and the parent's mod list
        // is refreshed.
        downloadingUploadedProgressBar.Hide();
        StopLoading(this);

        UIPlayerBasedModMachineCanvas parentCanvas = GetComponentInParent<UIPlayerBasedModMachineCanvas>();
        if (parentCanvas)
        {
            parentCanvas.RefreshSelectModCanvas();
        }

        Hide();
    }

    /// <summary>
    /// Entry 0 leaves the typed title, description and image as they are. Any other entry copies
    /// those fields from its item and loads the item's preview URL. The visibility row is rebuilt
    /// in both cases.
    /// </summary>
    private void OnModIDDropdownValueChanged(int optionIndex)
    {
        ModIdOption option = modidOptionsData[optionIndex];
        if (optionIndex > 0 /*ignore for new item*/)
        {
            Item item = option.item.Value;
            SetModTitle(item.Title);
            SetModDescription(item.Description);
            if (downloadImageCoroutine != null)
            {
                StopLoading(this);
                StopCoroutine(downloadImageCoroutine);
            }

            downloadImageCoroutine = StartCoroutine(DownloadImage(item.PreviewImageUrl));
        }

        PopulateOptions(option);
    }

    /// <summary>
    /// On failure the error is only logged and the current image stays. On success the texture
    /// downloaded by UnityWebRequestTexture replaces it.
    /// </summary>
    private IEnumerator DownloadImage(string url)
    {
        StartLoading(this);
        var www = UnityWebRequestTexture.GetTexture(url);
        yield return www.SendWebRequest();

        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.Log(www.error);
        }
        else
        {
            Texture myTexture = ((DownloadHandlerTexture)www.downloadHandler).texture;
            SetModImage(myTexture);
        }

        StopLoading(this);
    }

    /// <summary>
    /// The empty ModIdOption has no item, so the visibility row resets to Public while the async
    /// query for the user's items is still running.
    /// </summary>
    public void Show(GameObject previousSelected)
    {
        this.previousSelected = previousSelected;
        Show();
        PopulateOptions(new ModIdOption()); //clear options
        PopulateModIds();
    }

    public override void Show()
    {
        base.Show();

        if (uploadInfoText)
        {
            // Tells the user which folder the single mod file has to be placed in.
            uploadInfoText.text = LocalizationSettings.StringDatabase.GetLocalizedString("Arcade",
                "Arcade_ModMachine_ModUpload_PlaceModLocation") + " " +
                                  UnitySingleton<ModManager>.Instance.GetModUploadPath();
        }
    }

    public override void Hide()
    {
        base.Hide();
        if (previousSelected)
        {
            SetSelected(previousSelected);
            previousSelected = null;
        }
    }

    private void PopulateModIds()
    {
        if (!modidDropdown)
        {
            return;
        }

        // Emptied right away so that stale entries are gone while the Steam query runs.
        modidDropdown.ClearOptions();
        PopulateModIds_Steam();
    }

    /// <summary>
    /// Fetches pages starting at 1 and stops when the running total reaches the page's TotalCount
    /// or a page comes back empty. For example, with TotalCount 120 and 50 entries per page, the
    /// totals are 50, 100, then 120, so three requests are made. The new-mod entry is put first so
    /// the dropdown indices line up with modidOptionsData.
    /// </summary>
    private async void PopulateModIds_Steam()
    {
        StartLoading(this);

        Query query = Query.All.WhereUserPublished(Steamworks.SteamClient.SteamId);
        int currentPage = 1;
        bool hasMoreData = true;
        int resultCount = 0;
        List<Item> list = new List<Item>();

        string newMod = LocalizationSettings.StringDatabase.GetLocalizedString("Arcade",
            "Arcade_ModMachine_ModUpload_NewMod");
        List<ModIdOption> modIdOptions = new List<ModIdOption> { new ModIdOption(newMod, null, null) };

        while (hasMoreData)
        {
            ResultPage? pageResult = await query.GetPageAsync(currentPage);
            if (!pageResult.HasValue)
            {
                break;
            }

            currentPage++;
            ResultPage page = pageResult.Value;
            resultCount += page.ResultCount;
            hasMoreData = resultCount < page.TotalCount;
            list.AddRange(page.Entries);
        }

        foreach (Item item in list)
        {
            // The dropdown shows the title and id joined by " : ", and the id is also stored as a
            // string next to the item.
            modIdOptions.Add(new ModIdOption(item.Title + " : " + item.Id, item.Id.ToString(), item));
        }

        SetModIdsOptions(modIdOptions);


        StopLoading(this);
    }

    private void SetModTitle(string title)
    {
        if (modTitleField)
        {
            modTitleField.text = title;
        }
    }

    private void SetModImage(Texture texture)
    {
        if (modImage)
        {
            modImage.texture = texture;
        }
    }

    private void SetModDescription(string description)
    {
        if (modTitleDescription)
        {
            modTitleDescription.text = description;
        }
    }

    /// <summary>
    /// Replaces both the backing list and the dropdown labels in the same order, then selects the
    /// new-mod entry.
    /// </summary>
    private void SetModIdsOptions(List<ModIdOption> modidOptionsData)
    {
        this.modidOptionsData = modidOptionsData;
        List<string> options = new List<string>(modidOptionsData.Count);
        foreach (ModIdOption option in modidOptionsData)
        {
            options.Add(option.displayText);
        }

        modidDropdown.ClearOptions();
        modidDropdown.AddOptions(options);
        modidDropdown.value = 0;
    }

    /// <summary>
    /// The screen turns on only when the first handle arrives, so nested callers do not toggle it
    /// again.
    /// </summary>
    private void StartLoading(object handle)
    {
        loadingHandles.Add(handle);
        if (loadingHandles.Count == 1)
        {
            if (loadingScreen)
            {
                loadingScreen.SetActive(true);
            }
        }
    }

    private void StopLoading(object handle)
    {
        // List.Remove drops one occurrence of the handle, and the screen hides only after the last
        // one is gone.
        loadingHandles.Remove(handle);
        if (loadingHandles.Count == 0)
        {
            if (loadingScreen)
            {
                loadingScreen.SetActive(false);
            }
        }
    }

    private void OnBackButtonClicked()
    {
        Hide();
    }
}
