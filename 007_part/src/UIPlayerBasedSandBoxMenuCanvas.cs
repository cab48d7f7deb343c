/*
 * Drives a player's sandbox menu: a collapsed bar showing an open prompt, which grows into a panel
 * of navigable text or icon menus when the player presses the open action. Update polls input;
 * Open and Close animate the panel size and switch cursor and gameplay input, and once opening
 * finishes the main menu is built from the scene's prop categories, day/night and weather
 * components. DisplayMenu swaps the current menu into one of two panel components and pushes the
 * previous one onto a history list that Back pops; with an empty history, Back closes the menu.
 * bOpen guards Open, Close and ForceClose against repeated calls.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

public class UIPlayerBasedSandBoxMenuCanvas : UIPlayerBasedCanvas
{
    /// <summary>
    /// Rewired action that both opens and closes the menu; also used to look up its prompt glyph.
    /// </summary>
    private const string OpenAction = "SandboxMenu";

    [SerializeField] private TextMeshProUGUI menuTitleText = null;
    [SerializeField] private UIPlayerBasedSandBoxTextMenu textMenu = null;
    [SerializeField] private UIPlayerBasedSandBoxIconMenu iconMenu = null;
    [SerializeField] private Button backButton = null;
    [SerializeField] private RectTransform menuRectTransform = null;
    /// <summary>
    /// Sizes are sizeDelta targets: Up is the height and Right the width, for the open and closed
    /// states.
    /// </summary>
    [SerializeField] private float openSizeUp = 40;
    [SerializeField] private float closeSizeUp = 949.8f;
    [SerializeField] private float openSizeRight = 624.66f;
    [SerializeField] private float closeSizeRight = 250f;
    [SerializeField][EventRef] private string openOneshot = "event:/UI/UI_Arcade_SandboxMenu_Open";
    [SerializeField][EventRef] private string closeOneshot = "event:/UI/UI_Arcade_SandboxMenu_Close";
    [SerializeField] private LocalizedString openSandboxMenuTitle = null;
    [SerializeField] private LocalizedString sandboxMenuTitle = null;
    [SerializeField] private Image openMenuImage = null;
    [SerializeField] private RectTransform titleParentLayout = null;

    [SerializeField] private LocalizedString dayNightCycleTitle = null;
    [SerializeField] private LocalizedString weatherTitle = null;
    [SerializeField] private LocalizedString meTitle = null;
    [SerializeField] private LocalizedString clearAllSpawnedObjectsTitle = null;
    [SerializeField] private SandBoxMenuPropSpawnerCategory[] propSpawners = null;

    /// <summary>
    /// Menus to return to, oldest first; DisplayMainMenu clears it, so the main menu sits at its
    /// bottom.
    /// </summary>
    private List<SandboxMenuBase> menuHistory = new List<SandboxMenuBase>();

    private SandboxMenuBase currentMenu = null;
    private Coroutine animateCoroutine = null;

    /// <summary>
    /// Starts true so the ForceClose in Start passes its own guard and actually collapses the
    /// panel.
    /// </summary>
    private bool bOpen = true;

    protected override void Awake()
    {
        base.Awake();

        if (backButton)
        {
            backButton.onClick.AddListener(OnBackButtonClicked);
        }
    }

    protected override void Start()
    {
        base.Start();
        // Starts collapsed, without the close sound or animation.
        ForceClose();
    }

    private void HideAllMenus()
    {
        if (textMenu)
        {
            textMenu.Hide();
        }

        if (iconMenu)
        {
            iconMenu.Hide();
        }
    }

    /// <summary>
    /// Instant close: the same state change as Close, but with no sound and no animation.
    /// </summary>
    private void ForceClose()
    {
        if (!bOpen)
        {
            return;
        }

        bOpen = false;

        SetCursorVisible(false);
        SetGameplayInputEnabled(true);

        ForceClose_Internal();
    }

    /// <summary>
    /// Shared end state of a close: panels and back button hidden, closed size, open prompt title
    /// and glyph; it also runs after the close animation so the final state is exact.
    /// </summary>
    private void ForceClose_Internal()
    {
        HideAllMenus();

        if (backButton)
        {
            backButton.gameObject.SetActive(false);
        }

        // Go back to original size.
        Vector2 size = menuRectTransform.sizeDelta;
        size.x = closeSizeRight;
        size.y = closeSizeUp;
        menuRectTransform.sizeDelta = size;

        if (openSandboxMenuTitle != null)
        {
            SetMenuTitle(openSandboxMenuTitle.GetLocalizedString());
        }

        if (openMenuImage)
        {
            // The glyph is refreshed here because the active controller may have changed while the
            // menu was open, when OnLastActiveControllerChanged does not update it.
            UpdateOpenMenuIcon();
            openMenuImage.gameObject.SetActive(true);

            // Force rebuild layout or title text will not be at center.
            LayoutRebuilder.ForceRebuildLayoutImmediate(titleParentLayout);
        }
    }

    private void Close()
    {
        if (!bOpen)
        {
            return;
        }

        bOpen = false;

        // Sound, prompt and input switch at once; only the size change waits for the animation.
        if (!string.IsNullOrEmpty(closeOneshot))
        {
            FMODUnity.RuntimeManager.PlayOneShot(closeOneshot);
        }

        if (openSandboxMenuTitle != null)
        {
            SetMenuTitle(openSandboxMenuTitle.GetLocalizedString());
        }

        if (openMenuImage)
        {
            UpdateOpenMenuIcon();
            openMenuImage.gameObject.SetActive(true);

            // Force rebuild layout or title text will not be at center.
            LayoutRebuilder.ForceRebuildLayoutImmediate(titleParentLayout);
        }

        SetCursorVisible(false);
        SetGameplayInputEnabled(true);
        HideAllMenus();

        if (backButton)
        {
            backButton.gameObject.SetActive(false);
        }

        // A running open animation is stopped first so two coroutines never write sizeDelta at
        // once.
        if (animateCoroutine != null)
        {
            StopCoroutine(animateCoroutine);
            animateCoroutine = null;
        }

        // Unity cannot start coroutines on an inactive object; in that case no animation runs and
        // OnCloseFinished is not called.
        if (gameObject.activeInHierarchy)
        {
            animateCoroutine = StartCoroutine(Animate(() =>
            {
                OnCloseFinished();

            }, closeSizeUp, closeSizeRight));
        }
    }

    private void Open()
    {
        if (bOpen)
        {
            return;
        }

        bOpen = true;

        if (!string.IsNullOrEmpty(openOneshot))
        {
            FMODUnity.RuntimeManager.PlayOneShot(openOneshot);
        }

        SetCursorVisible(true);
        SetGameplayInputEnabled(false);
        // Panels stay hidden and the back button inactive while the panel grows; they appear in
        // OnOpenFinished.
        HideAllMenus();

        if (backButton)
        {
            backButton.gameObject.SetActive(false);
        }

        if (animateCoroutine != null)
        {
            StopCoroutine(animateCoroutine);
            animateCoroutine = null;
        }

        if (gameObject.activeInHierarchy)
        {
            animateCoroutine = StartCoroutine(Animate(() =>
            {
                OnOpenFinished();

            }, openSizeUp, openSizeRight));
        }
    }

    private void OnOpenFinished()
    {
        if (backButton)
        {
            backButton.gameObject.SetActive(true);
        }

        SetFirstSelected();
        // The main menu is rebuilt on every open, so it reflects the scene's components at that
        // moment.
        DisplayMainMenu();
    }

    private void OnCloseFinished()
    {
        ForceClose_Internal();
    }

    private void UpdateOpenMenuIcon()
    {
        if (openMenuImage)
        {
            openMenuImage.sprite = InputGlyphs.GetGlyph(GetRewiredPlayer(), OpenAction);
        }
    }

    protected override void OnLastActiveControllerChanged(Rewired.Controller controller)
    {
        base.OnLastActiveControllerChanged(controller);

        // Only the closed prompt is refreshed; an open menu keeps its title until the next
        // DisplayMenu.
        if (!bOpen)
        {
            UpdateOpenMenuIcon();

            if (openSandboxMenuTitle != null)
            {
                SetMenuTitle(openSandboxMenuTitle.GetLocalizedString());
            }
        }
    }

    private void OnBackButtonClicked()
    {
        // Same path as the cancel action, but with no menu passed.
        Back(null);
    }

    /// <summary>
    /// Resizes the panel from its current size to the targets over 0.2 seconds, then calls
    /// onComplete; starting from the current size lets a reversed animation continue from where the
    /// stopped one left off.
    /// </summary>
    private IEnumerator Animate(System.Action onComplete, float targetSizeUp, float targetSizeRight)
    {
        float animateTime = 0.2f;
        // Time.time follows the time scale, so the animation does too.
        float animateStartTime = Time.time;
        float animateAlpha = 0.0f;
        float startSizeUp = menuRectTransform.sizeDelta.y;
        float startSizeRight = menuRectTransform.sizeDelta.x;

        // Ends on the first frame where alpha passes 1; Mathf.Lerp clamps alpha to 1, so that
        // frame lands exactly on the target. E.g. opening from width 250 to 624.66, at 0.1 s alpha
        // is 0.5 and the width is 437.33.
        while (animateAlpha <= 1f)
        {
            yield return null;

            // Calculate animation progress.
            animateAlpha = (Time.time - animateStartTime) / animateTime;

            Vector2 size = menuRectTransform.sizeDelta;
            size.x = Mathf.Lerp(startSizeRight, targetSizeRight, animateAlpha);
            size.y = Mathf.Lerp(startSizeUp, targetSizeUp, animateAlpha);
            menuRectTransform.sizeDelta = size;
        }

        onComplete?.Invoke();
    }

    private void OnPropSpawnerCategoryClicked(SandBoxMenuPropSpawnerCategory category, PlayerController playerController)
    {
        // The clicking player is not used; the category menu gets only its title and category.
        DisplayMenu(new SandboxPropCategoryMenu(category.titleText.GetLocalizedString(), category));
    }

    public void DisplayMainMenu()
    {
        // With currentMenu null the new main menu is not pushed, so history starts empty and Back
        // from the main menu closes the canvas.
        menuHistory.Clear();
        currentMenu = null;

        // Create main menu
        List<SandboxMenuItemText> menu = new List<SandboxMenuItemText>();

        // Create menu for all prop spawner categories.
        foreach (SandBoxMenuPropSpawnerCategory propSpawnerCategory in propSpawners)
        {
            // Groups without categories get no entry.
            if (propSpawnerCategory.sandboxMenuCategories == null || propSpawnerCategory.sandboxMenuCategories.Length == 0)
            {
                continue;
            }

            string propSpawnerCategoryText = propSpawnerCategory.titleText.GetLocalizedString();
            // Each closure captures its own group, since C# foreach gives a fresh loop variable
            // per iteration.
            menu.Add(new SandboxMenuItemText(propSpawnerCategoryText, (x) =>
            {
                OnPropSpawnerCategoryClicked(propSpawnerCategory, x);
            }));
        }

        // Create day night cycle menu.
        if (DayNightCycle.Instance)
        {
            DayNightCycleSandboxMenu dayNightCycleSandboxMenu = DayNightCycle.Instance.GetComponent<DayNightCycleSandboxMenu>();
            if (dayNightCycleSandboxMenu)
            {
                menu.Add(new SandboxMenuItemText(dayNightCycleTitle.GetLocalizedString(), (x) =>
                {
                    // Submenus are created on click, so they read the component's data at that
                    // time.
                    DisplayMenu(new SandboxDayNightCycleMenu(dayNightCycleSandboxMenu, dayNightCycleTitle.GetLocalizedString()));
                }));
            }
        }

        // Create weather  menu.
        if (WeatherSystem.Instance)
        {
            WeatherSystemSandboxMenu weatherSystemSandboxMenu = WeatherSystem.Instance.GetComponent<WeatherSystemSandboxMenu>();
            if (weatherSystemSandboxMenu)
            {
                menu.Add(new SandboxMenuItemText(weatherTitle.GetLocalizedString(), (x) =>
                {
                    DisplayMenu(new SandboxWeatherMenu(weatherSystemSandboxMenu, weatherTitle.GetLocalizedString()));
                }));
            }
        }

        // The me and clear-all entries are added in every case.
        menu.Add(new SandboxMenuItemText(meTitle.GetLocalizedString(), (x) =>
        {
            DisplayMenu(new SandboxMeMenu(meTitle.GetLocalizedString(), GetPlayerController()));
        }));


        menu.Add(new SandboxMenuItemText(clearAllSpawnedObjectsTitle.GetLocalizedString(), (x) =>
        {
            // The sandbox manager is looked up on each click, and clearing is requested for the
            // clicking player x.
            SandboxManager sandboxManager = UnityEngine.Object.FindObjectOfType<SandboxManager>();
            if (sandboxManager)
            {
                sandboxManager.ClientClearAllSpawnedObjects(x);
            }
        }));

        // Create main menu.
        SandboxTextMenu mainMenu = new SandboxTextMenu(sandboxMenuTitle.GetLocalizedString(), menu.ToArray());
        DisplayMenu(mainMenu);
    }

    public void DisplayMenu(SandboxMenuBase menu, bool bAppendToHistory = true)
    {
        DisplayMenu_Internal(menu, bAppendToHistory);
    }

    private void DisplayMenu_Internal(SandboxMenuBase menu, bool bAppendToHistory = true)
    {
        menu.SetMenuCanvas(this);

        // Back passes false so the popped menu is not pushed again; the outgoing menu is stored
        // before currentMenu is replaced.
        if (bAppendToHistory)
        {
            if (currentMenu != null)
            {
                menuHistory.Add(currentMenu);
            }
        }

        if (openMenuImage)
        {
            openMenuImage.gameObject.SetActive(false);
        }

        currentMenu = menu;

        // Both panels are hidden so only the one matching the menu type stays visible.
        HideAllMenus();

        SetMenuTitle(menu.title);

        // The menu type picks the panel; a menu of neither type leaves both panels hidden with
        // only the title set.
        if (menu is SandboxTextMenu)
        {
            if (textMenu)
            {
                textMenu.Show(menu, backButton);
            }
        }
        else if (menu is SandboxIconMenu)
        {
            if (iconMenu)
            {
                iconMenu.Show(menu, backButton);
            }
        }
    }

    internal void Back(SandboxMenuBase sandboxMenuBase)
    {
        // Check if there is more menu to go back.
        if (menuHistory.Count > 0)
        {
            SandboxMenuBase menu = menuHistory[menuHistory.Count - 1];
            menuHistory.RemoveAt(menuHistory.Count - 1);

            DisplayMenu_Internal(menu, false);
            return;
        }

        Exit(sandboxMenuBase);
    }

    /// <summary>
    /// The menu argument is not used; both Exit overloads just close.
    /// </summary>
    internal void Exit(SandboxMenuBase sandboxMenuBase)
    {
        Close();
    }

    internal void Exit(PlayerController playerController)
    {
        Close();
    }

    public override void Show()
    {
        base.Show();
    }

    public override void Hide()
    {
        base.Hide();
    }

    private void Update()
    {
        // While closed only the open action is read, so cancel cannot run Back on a hidden menu.
        if (!bOpen)
        {
            // Check to open menu.
            Rewired.Player rewiredPlayer = GetRewiredPlayer();
            if (rewiredPlayer != null)
            {
                if (rewiredPlayer.GetButtonDown(OpenAction))
                {
                    Open();
                }
            }

            return;
        }

        Rewired.Player player = GetRewiredPlayer();
        if (player != null)
        {
            // Cancel steps back one menu, and closes from the main menu.
            if (player.GetButtonDown("UICancel"))
            {
                Back(currentMenu);
            }

            // The open action closes the menu from any depth.
            if (player.GetButtonDown(OpenAction))
            {
                Exit(currentMenu);
            }
        }
    }

    private void SetMenuTitle(string title)
    {
        if (menuTitleText)
        {
            // Action names in the title are swapped for glyphs of the current controller; the
            // returned sprite asset lets TextMeshPro render them.
            title = InputGlyphs.ReplaceActionTextWithGlypths(title, GetRewiredPlayer(), out TMP_SpriteAsset tMP_SpriteAsset);
            menuTitleText.spriteAsset = tMP_SpriteAsset;
            menuTitleText.text = title;
        }
    }
}
