using Rewired;
using System;
using UnityEngine;
using UnityEngine.UI;

public class UIOptionsCanvasInstance : UnitySingleton<UIOptionsCanvas>
{
}

/// <summary>
/// Option canvas
/// </summary>
[UnitySingletonAttribute(UnitySingletonAttribute.Type.RootCanvasComponent, true, "Prefabs/UI/Options-Canvas", false, true)]
public class UIOptionsCanvas : UICanvas
{
    [SerializeField]
    [FMODUnity.EventRef]
    private string lbRBSoundClick = "event:/UI/UI_ButtonClick";

    [SerializeField]
    private Button lbButton;
    [SerializeField]
    private Button rbButton;

    private UIElement previousShowing;

    private UIOptionsPage[] pages;
    private UIOptionsPage currentPage;

    private Player activeLocalplayer;

    private bool bIsDirty;

    private int buttonIteration;

    private static string Rewired_CancelActionName = "UICancel";


    protected override void Awake()
    {
        base.Awake();

        // Only pages that exist at Awake are wired up; pages added later get no dirty or tab
        // callbacks.
        pages = GetComponentsInChildren<UIOptionsPage>();
        if (pages != null)
        {
            foreach (UIOptionsPage page in pages)
            {
                if(page)
                {
                    page.onDirty += OnDirty;
                    page.SetOnTabClicked(OnTabClicked);
                }
            }
        }

        if(lbButton)
        {
            lbButton.onClick.AddListener(OnLBButtonPressed);
        }
        if (rbButton)
        {
            rbButton.onClick.AddListener(OnRBButtonPressed);
        }

        // Starts hidden until Show is called.
        ForceHide();
    }

    private void OnDirty()
    {
        bIsDirty = true;
    }

    private void OnTabClicked(UIOptionsPage page)
    {
        if(!page)
        {
            return;
        }
        ShowPage(page);
    }

    /// <summary>
    /// Shows a certain options page
    /// </summary>
    /// <param name="page"></param>
    private void ShowPage(UIOptionsPage page)
    {
        if(currentPage)
        {
            currentPage.HidePage();
        }
        if(page)
        {
            page.ShowPage();

            // Moving the page to last sibling draws it above the other pages.
            var rect = page.GetComponent<RectTransform>();
            if(rect)
            {
                rect.SetAsLastSibling();
            }
        }
        currentPage = page;
    }

    /// <summary>
    /// Shows the first available page
    /// </summary>
    private void ShowFirstPage()
    {
        if(pages == null || pages.Length == 0)
        {
            return;
        }
        ShowPage(pages[0]);
    }

    private void CheckLBRBVisibility()
    {
        if (activeLocalplayer == null)
        {
            return;
        }

        // Bumper buttons are shown only when the last used device is a joystick; if there is no
        // player or controller, their visibility stays as it was.
        Controller controller = activeLocalplayer.controllers.GetLastActiveController();

        if (controller == null)
        {
            return;
        }

        if (controller.type == ControllerType.Joystick)
        {
            if (lbButton && rbButton)
            {
                lbButton.gameObject.SetActive(true);
                rbButton.gameObject.SetActive(true);
            }
        }
        else
        {
            if (lbButton && rbButton)
            {
                lbButton.gameObject.SetActive(false);
                rbButton.gameObject.SetActive(false);
            }
        }
    }

    #region Game Parts
    /// <summary>
    /// Clears out the current options menu and then creates it again
    /// This is used when changing PlayerProfiles (Controller, Keyboard/Mouse)
    /// </summary>
    private void ClearAndCreateOptionsMenu()
    {
        ClearOptionsMenu();
        CreateOptionsMenu();
    }

    /// <summary>
    /// Create the options menu
    /// </summary>
    private void CreateOptionsMenu()
    {
        foreach (UIOptionsPage page in pages)
        {
            page.CreateOptionsPage(activeLocalplayer);
            page.HidePage();
        }
    }

    /// <summary>
    /// Clear the options menu
    /// </summary>
    private void ClearOptionsMenu()
    {
        foreach (UIOptionsPage page in pages)
        {
            page.ClearOptionsPage();
        }
    }
    #endregion

    /// <summary>
    /// Remembers the menu that opened this one so Hide can show it again.
    /// </summary>
    public void Show(UIElement currentShowing)
    {
        previousShowing = currentShowing;

        activeLocalplayer = GetLastActivePlayer();

        if (currentShowing != null)
        {
            currentShowing.Hide();
        }

        Show();
    }

    public override void Show()
    {
        base.Show();

        // Returns after base.Show when there is no event system, so the pages are not built and no
        // bumper callbacks are registered.
        if (!UnitySingleton<ConstantEventSystem>.Instance)
        {
            return;
        }

        PauseInput();

        // Pages are rebuilt each time so their contents match the active player's controller
        // profile.
        ClearAndCreateOptionsMenu();

        // Show the first page
        ShowFirstPage();

        UnitySingleton<ConstantEventSystem>.Instance.AddLBPressedCallback(OnLBPressed);
        UnitySingleton<ConstantEventSystem>.Instance.AddRBPressedCallback(OnRBPressed);

        // Checks if the LB/RB buttons are in-use given the device
        CheckLBRBVisibility();
    }

    /// <summary>
    /// This is used to close the options menu, when the previous menu is closed somehow by another UI element
    /// </summary>
    public void Hide(UIElement previousShowing)
    {
        // Clearing previousShowing first stops Hide from showing a menu that has already closed.
        if(this.previousShowing == previousShowing)
        {
            this.previousShowing = null;
        }
        Discard();
        Hide();
    }

    public override void Hide()
    {
        base.Hide();

        ResumeInput();

        // The previous menu is shown again and then forgotten, so it comes back only once.
        if(previousShowing)
        {
            previousShowing.Show();
            previousShowing = null;
        }

        if (UnitySingleton<ConstantEventSystem>.InstanceExists)
        {
            UnitySingleton<ConstantEventSystem>.GetRawInstance().RemoveLBPressedCallback(OnLBPressed);
            UnitySingleton<ConstantEventSystem>.GetRawInstance().RemoveRBPressedCallback(OnRBPressed);
        }

        ClearOptionsMenu();
    }

    protected override void OnLastActiveControllerChanged(Controller controller)
    {
        base.OnLastActiveControllerChanged(controller);
        CheckLBRBVisibility();
    }

    /// <summary>
    /// Applies the current changes for all other options
    /// </summary>
    public void Apply()
    {
        foreach(UIOptionsPage page in pages)
        {
            // Every page applies its changes before the canvas closes; Apply and Discard both
            // close the canvas.
            page.Apply();
        }
        bIsDirty = false;
        Hide();
    }

    /// <summary>
    /// Discards all changes
    /// </summary>
    public void Discard()
    {
        foreach(UIOptionsPage page in pages)
        {
            page.Discard();
        }
        bIsDirty = true;
        Hide();
    }

    private void Update()
    {
        // While a generic prompt is open, cancel input belongs to that prompt.
        if(UnitySingleton<UIPromptsCanvas>.Instance.IsShowingGeneric())
        {
            return;
        }

        if (activeLocalplayer != null && activeLocalplayer.GetButton(Rewired_CancelActionName))
        {
            Discard();
            return;
        }

        // Cancel from any player discards changes, not only the active player.
        foreach (Player player in ReInput.players.Players)
        {
            if (player.GetButton(Rewired_CancelActionName))
            {
                Discard();
                break;
            }
        }
    }

    /// <summary>
    /// Reset all options to default
    /// </summary>
    public void Defaults()
    {
        // Reset needs confirmation; with no error data, nothing happens.
        WobblyNetworkErrorData errorData = UnitySingleton<PersistentContentManager>.Instance.GetErrorData();
        if (errorData)
        {
            UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt(errorData.optionsSetToDefault.title.GetLocalizedString(), errorData.optionsSetToDefault.description.GetLocalizedString(), new PromptButtonAction[]
            {
                        new PromptButtonAction(errorData.ui_yes.GetLocalizedString(), delegate ()
                        {
                            if (SaveGameManager.Instance)
                            {
                                // Discarding before the defaults are loaded drops unsaved edits so
                                // they cannot overwrite the defaults.
                                Discard();
                                SaveGameManager.Instance.DefaultOptions();
                            }
                        }),
                        new PromptButtonAction(errorData.ui_no.GetLocalizedString(), null)
            });
        }
    }

    #region Controller Bumper LB/RB Input
    /// <summary>
    /// Used to cycle through the UI Tabs when LB/RB is used
    /// Note: Assumed to only be used outside of this class, hence why this exists.
    /// If this is used from within this class more logic will be needed to separate outside buttons and this based on input usage
    /// </summary>
    private void OnLBPressed()
    {
        if (lbButton)
        {
            // Sending a submit to the on-screen button means a bumper press and a click go through
            // the same handler and sound.
            lbButton.OnSubmit(new UnityEngine.EventSystems.BaseEventData(UnityEngine.EventSystems.EventSystem.current));
        }
    }

    /// <summary>
    /// Cycles backwards through the tabs
    /// </summary>
    private void OnLBButtonPressed()
    {
        FMODUnity.RuntimeManager.PlayOneShot(lbRBSoundClick);

        // buttonIteration counts how many steps away from the current page to try, so inactive
        // pages are skipped until every page has been tried.
        buttonIteration = 0;
        OnLBButtonPressed_Internal();
    }

    private void OnLBButtonPressed_Internal()
    {
        if (buttonIteration >= pages.Length)
        {
            return;
        }

        // If currentPage is not found, index starts at -1; one step back then wraps to the last
        // page.
        int index = System.Array.FindIndex(pages, (x) => { return x == currentPage; });

        buttonIteration++;
        // Steps back buttonIteration times from the current page, wrapping. For example, with 4
        // pages, current index 0 and iteration 2: 0 goes to 3, then to 2.
        for(int i = 0;i < buttonIteration;i++)
        {
            index--;
            if (index < 0)
            {
                index = pages.Length - 1;
            }
        }

        if (index >= 0)
        {
            if (pages[index].gameObject.activeInHierarchy)
            {
                ShowPage(pages[index]);
            }
            else
            {
                // The page is inactive, so try one page further away; the length check at the top
                // ends the search after one full cycle.
                OnLBButtonPressed_Internal();
            }
        }
    }

    /// <summary>
    /// Used to cycle through the UI Tabs when LB/RB is used
    /// Note: Assumed to only be used outside of this class, hence why this exists.
    /// If this is used from within this class more logic will be needed to separate outside buttons and this based on input usage
    /// </summary>
    private void OnRBPressed()
    {
        if(rbButton)
        {
            rbButton.OnSubmit(new UnityEngine.EventSystems.BaseEventData(UnityEngine.EventSystems.EventSystem.current));
        }
    }

    /// <summary>
    /// Cycles forwards through the tabs
    /// </summary>
    private void OnRBButtonPressed()
    {
        FMODUnity.RuntimeManager.PlayOneShot(lbRBSoundClick);

        buttonIteration = 0;
        OnRBButtonPressed_Internal();
    }

    private void OnRBButtonPressed_Internal()
    {
        if(buttonIteration >= pages.Length)
        {
            return;
        }

        int index = System.Array.FindIndex(pages, (x) => { return x == currentPage; });

        buttonIteration++;
        // Steps forward buttonIteration times, wrapping. For example, with 3 pages, current index
        // 2 and iteration 1, the index goes to 0.
        for (int i = 0; i < buttonIteration; i++)
        {
            index++;
            if (index >= pages.Length)
            {
                index = 0;
            }
        }

        if (index < pages.Length)
        {
            if (pages[index].gameObject.activeInHierarchy)
            {
                ShowPage(pages[index]);
            }
            else
            {
                OnRBButtonPressed_Internal();
            }
        }
    }
    #endregion
}
