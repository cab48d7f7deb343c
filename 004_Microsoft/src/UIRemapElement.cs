/*
 * Lists a player's rebindable actions as buttons grouped by map category and lets keyboard and
 * mouse users rebind them with Rewired input mappers. Show reads the player's last active
 * controller to decide whether rebinding is allowed, then builds the list and its explicit up and
 * down navigation. A click starts a coroutine that runs one mapper on the keyboard map and one on
 * the mouse map. Conflicts raise a prompt, and a new binding clears duplicates on other keyboard
 * and mouse maps before the list is rebuilt. Apply saves the changes, while Discard, also run on
 * disable, reloads the stored data.
 */
using FMODUnity;
using Rewired;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

public class UIRemapElement : UIElement
{
    /// <summary>
    /// Two mappers run side by side while listening, one on the keyboard or other non-mouse map and
    /// one on the mouse map, so either device can supply the new binding.
    /// </summary>
    private InputMapper inputMapper = new InputMapper();
    private InputMapper inputMapper_Mouse = new InputMapper();
    /// <summary>
    /// Rebuilt on each PopulateButtons call; button indices follow list order, which
    /// selectedRemapButtonIndex and the navigation chain rely on.
    /// </summary>
    private List<UIRemapButton> remapButtons = new List<UIRemapButton>();
    private List<TextMeshProUGUI> remapMapTexts = new List<TextMeshProUGUI>();

    [SerializeField]
    private Button applyButton;
    [SerializeField]
    private Button defaultButton;
    [SerializeField]
    private Button discardButton;
    [SerializeField]
    private UIRemapButton remapButtonPrefab;
    [SerializeField]
    private TextMeshProUGUI mapTextPrefab;
    [SerializeField]
    private RectTransform content;
    [SerializeField]
    private GameObject listeningGameobject;

    [SerializeField]
    private LocalizedString conflictTitle;
    [SerializeField]
    private LocalizedString conflictDescription;
    [SerializeField]
    private LocalizedString conflictDescriptionUnassignable;

    private UIControlsCanvas controlsCanvas;
    /// <summary>
    /// Index of the last clicked row, used to reselect the same position after the list is rebuilt.
    /// </summary>
    private int selectedRemapButtonIndex;

    private PlayerController playerController;
    private Controller currentController;

    /// <summary>
    /// Layout name used to find each controller's map in GetControllerMap.
    /// </summary>
    private const string Default_Layout = "Default";
    /// <summary>
    /// Map category switched off while listening, so captured presses do not also drive the UI.
    /// </summary>
    private const string UICategory = "UI";

    /// <summary>
    /// True only when Show found a keyboard or mouse as the last active controller. It decides
    /// whether rows get click handlers and whether Apply and Default are visible.
    /// </summary>
    private bool bAllowedToRemap;

    /// <summary>
    /// Only one listening coroutine runs at a time, because a new click stops the pending one.
    /// </summary>
    private Coroutine listeningInputCoroutine;

    protected override void Awake()
    {
        base.Awake();

        applyButton.onClick.AddListener(OnApplyButtonClicked);
        defaultButton.onClick.AddListener(OnDefaultButtonClicked);
        discardButton.onClick.AddListener(OnDiscardButtonClicked);
    }
    protected override void OnEnable()
    {
        base.OnEnable();

        // Events are subscribed on every enable and removed with RemoveAllEventListeners in
        // OnDisable, so handlers are not stacked across enable cycles. A mapper that gets no input
        // for 5 seconds stops, which ends listening through OnStoppedListening. Conflicts are
        // checked only against this player's own maps.
        inputMapper.options.timeout = 5f;
        inputMapper.options.allowAxes = true;
        inputMapper.options.checkForConflictsWithAllPlayers = false;
        inputMapper.options.checkForConflictsWithSelf = true;
        inputMapper.options.checkForConflictsWithSystemPlayer = false;
        inputMapper.options.isElementAllowedCallback = IsElementAllowedCallback;
        inputMapper.ConflictFoundEvent += OnHandleConflict;
        inputMapper.InputMappedEvent += OnInputMapped;
        inputMapper.StoppedEvent += OnStoppedListening;

        inputMapper_Mouse.options.timeout = 5f;
        inputMapper_Mouse.options.allowAxes = true;
        inputMapper_Mouse.options.checkForConflictsWithAllPlayers = false;
        inputMapper_Mouse.options.checkForConflictsWithSelf = true;
        inputMapper_Mouse.options.checkForConflictsWithSystemPlayer = false;
        inputMapper_Mouse.options.isElementAllowedCallback = IsElementAllowedCallback;
        inputMapper_Mouse.ConflictFoundEvent += OnHandleConflict;
        inputMapper_Mouse.InputMappedEvent += OnInputMapped;
        inputMapper_Mouse.StoppedEvent += OnStoppedListening;
    }

    /// <summary>
    /// Rejects the polled element when it is the element bound to UIPause on the same controller:
    /// bAllowed is set on that match and negated on return. With no player, or no UIPause binding
    /// on that controller, every element is accepted.
    /// </summary>
    private bool IsElementAllowedCallback(ControllerPollingInfo pollingInfo)
    {
        bool bAllowed = false;

        // make sure the pause button cannot be mapped to
        {
            int uiPauseActionID = ReInput.mapping.GetActionId("UIPause");
            Player player = null;
            if (playerController)
            {
                PlayerControllerInputManager playerControllerInput = playerController.GetPlayerControllerInputManager();
                if (playerControllerInput)
                {
                    player = playerControllerInput.GetRewiredPlayer();
                }
            }
            if (player != null)
            {
                ActionElementMap actionElementMap = InputGlyphs.GetActionElementMap(player, pollingInfo.controller, uiPauseActionID);
                if (actionElementMap != null)
                {
                    bAllowed |= (actionElementMap.elementIdentifierId == pollingInfo.elementIdentifierId);
                }
            }
        }

        return !bAllowed;
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        inputMapper.Stop();
        inputMapper.RemoveAllEventListeners();

        inputMapper_Mouse.Stop();
        inputMapper_Mouse.RemoveAllEventListeners();

        Discard();
    }

    /// <summary>
    /// Only the buttons and the UI maps are restored here. The mappers keep running because they
    /// wait for responseCallback, and protected conflicts are answered with Ignore without asking.
    /// </summary>
    private void OnHandleConflict(InputMapper.ConflictFoundEventData eventData)
    {
        SetListening(false, false);

        if (eventData.isProtected)
        {
            eventData.responseCallback?.Invoke(InputMapper.ConflictResponse.Ignore);
        }
        else
        {
            try
            {
                if (eventData.conflicts.Count > 0)
                {
                    // Only the first conflict supplies the action name shown in the prompt.
                    ElementAssignmentConflictInfo lastConflictInfo = eventData.conflicts[0];

                    string actionLabel = LocalizationSettings.StringDatabase.GetLocalizedString("Controls", lastConflictInfo.elementMap.actionDescriptiveName);
                    string warning = conflictTitle.GetLocalizedString();

                    InputCategory actionCategory = ReInput.mapping.GetActionCategory(lastConflictInfo.action.categoryId);
                    // Replace is offered only when both the conflicting action and its category
                    // are user assignable; otherwise the player gets a single OK that answers
                    // Ignore.
                    if (lastConflictInfo.action.userAssignable && actionCategory != null && actionCategory.userAssignable)
                    {
                        string desc = conflictDescription.GetLocalizedString(actionLabel);
                        string yesString = LocalizationSettings.StringDatabase.GetLocalizedString("General", "UI_Yes");
                        string noString = LocalizationSettings.StringDatabase.GetLocalizedString("General", "UI_No");
                        UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt(
                            warning,
                            desc,
                            new PromptButtonAction[]
                            {
                                new PromptButtonAction(yesString, () => {if (eventData != null)eventData.responseCallback?.Invoke(InputMapper.ConflictResponse.Replace); }),
                                new PromptButtonAction(noString, () => {if (eventData != null) eventData.responseCallback?.Invoke(InputMapper.ConflictResponse.Ignore); })
                            });
                    }
                    else
                    {
                        string descUnassignable = conflictDescriptionUnassignable.GetLocalizedString(actionLabel);
                        string okString = LocalizationSettings.StringDatabase.GetLocalizedString("General", "UI_Ok");
                        UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt(
                            warning,
                            descUnassignable,
                            new PromptButtonAction[]
                            {
                                new PromptButtonAction(okString, () => {if (eventData != null) eventData.responseCallback?.Invoke(InputMapper.ConflictResponse.Ignore); })
                            });
                    }
                }
                else
                {
                    // No conflict entries to show, so Ignore is answered at once.
                    eventData.responseCallback?.Invoke(InputMapper.ConflictResponse.Ignore);
                }
            }
            catch (Exception ex)
            {
                // A failure while building the prompt still answers Ignore, so the mapper is not
                // left waiting for a reply.
                Debug.LogError(ex.ToString());
                eventData.responseCallback?.Invoke(InputMapper.ConflictResponse.Ignore);
            }
        }
    }

    /// <summary>
    /// Whichever mapper stops, by timeout or after a binding, the other is stopped too. Any open
    /// conflict prompt is closed because its answer no longer applies.
    /// </summary>
    private void OnStoppedListening(InputMapper.StoppedEventData stoppedEventData)
    {
        inputMapper.Stop();
        inputMapper_Mouse.Stop();

        // close prompts canvas if it's open
        if (UnitySingleton<UIPromptsCanvas>.InstanceExists)
        {
            UnitySingleton<UIPromptsCanvas>.Instance.HideGenericPrompt();
        }

        // turn off listening
        SetListening(false);
    }

    /// <summary>
    /// Rebuilding right after the duplicate cleanup makes the list show both the new binding and
    /// the removed ones.
    /// </summary>
    private void OnInputMapped(InputMapper.InputMappedEventData inputMappedEventData)
    {
        ClearAnyDuplicates(inputMappedEventData);
        PopulateButtons();
    }

    /// <summary>
    /// Runs only for keyboard or mouse bindings. Every other non-joystick map of the player, in any
    /// category, loses its bindings to the same action with the same axis contribution, except
    /// full-axis ones. Example: binding Jump to a key removes a Jump binding on the mouse map, but
    /// a full-range axis binding stays shared.
    /// </summary>
    private void ClearAnyDuplicates(InputMapper.InputMappedEventData inputMappedEventData)
    {
        if (playerController)
        {
            PlayerControllerInputManager playerControllerInput = playerController.GetPlayerControllerInputManager();
            if (playerControllerInput)
            {
                Player player = playerControllerInput.GetRewiredPlayer();
                if (player != null &&
                    inputMappedEventData.actionElementMap != null &&
                    inputMappedEventData.actionElementMap.controllerMap != null)
                {
                    Controller controller = inputMappedEventData.actionElementMap.controllerMap.controller;

                    // we don't care about remapping dupes on joysticks
                    if (controller != null && controller.type != ControllerType.Joystick)
                    {
                        // remap any duplicate actions to the input system
                        foreach (ControllerMap controllerMap in player.controllers.maps.GetAllMaps())
                        {
                            // do not bother checking controller map that we just remapped
                            if (controllerMap != inputMappedEventData.actionElementMap.controllerMap &&
                                controllerMap.controller.type != ControllerType.Joystick)
                            {
                                foreach (ActionElementMap actionElementMap in controllerMap.GetElementMapsWithAction(inputMappedEventData.actionElementMap.actionId))
                                {
                                    // we don't care about remapping full axes (eg analog stick axis) because we want them to share that,
                                    // we only care about digital presses, both positive and negative
                                    if (actionElementMap.axisRange != AxisRange.Full &&
                                        actionElementMap.axisContribution == inputMappedEventData.actionElementMap.axisContribution)
                                    {
                                        // Deletes by element map id from the other map, leaving
                                        // the just-remapped map untouched.
                                        controllerMap.DeleteElementMap(actionElementMap.id);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    public void Set(UIControlsCanvas controlsCanvas)
    {
        this.controlsCanvas = controlsCanvas;
    }

    /// <summary>
    /// Old rows and headers are destroyed and the list is rebuilt from scratch on every call. With
    /// no player or no last active controller the list stays empty, and selection falls back to
    /// SetFirstSelected.
    /// </summary>
    private void PopulateButtons()
    {
        foreach(UIRemapButton button in remapButtons)
        {
            Destroy(button.gameObject);
        }
        remapButtons.Clear();

        foreach(TextMeshProUGUI text in remapMapTexts)
        {
            Destroy(text.gameObject);
        }
        remapMapTexts.Clear();

        if (playerController)
        {
            PlayerControllerInputManager playerControllerInput = playerController.GetPlayerControllerInputManager();
            if (playerControllerInput)
            {
                Player player = playerControllerInput.GetRewiredPlayer();
                if (player != null)
                {
                    // The last active controller decides whether axis actions are split per
                    // direction below.
                    Controller controller = player.controllers.GetLastActiveController();
                    if (controller != null)
                    {
                        IList<InputMapCategory> inputMapCategories = ReInput.mapping.MapCategories;
                        foreach (InputMapCategory inputMapCategory in inputMapCategories)
                        {
                            if (inputMapCategory.userAssignable)
                            {
                                TextMeshProUGUI mapText = Instantiate(mapTextPrefab, content, false);
                                mapText.text = LocalizationSettings.StringDatabase.GetLocalizedString("Controls", inputMapCategory.descriptiveName);
                                remapMapTexts.Add(mapText);

                                IList<InputAction> inputActions = ReInput.mapping.ActionsInCategory(inputMapCategory.name);
                                foreach (InputAction inputAction in inputActions)
                                {
                                    if (inputAction.userAssignable)
                                    {
                                        // An axis action gets one Full row on a joystick but a
                                        // positive and a negative row on keyboard or mouse, so a
                                        // horizontal movement axis shows as two rows there, one
                                        // per direction.
                                        if (inputAction.type == InputActionType.Axis)
                                        {
                                            if (controller.type == ControllerType.Joystick)
                                            {
                                                CreateUIButton(inputAction, inputMapCategory, player, AxisRange.Full);
                                            }
                                            else
                                            {
                                                CreateUIButton(inputAction, inputMapCategory, player, AxisRange.Positive);
                                                CreateUIButton(inputAction, inputMapCategory, player, AxisRange.Negative);
                                            }
                                        }
                                        else
                                        {
                                            CreateUIButton(inputAction, inputMapCategory, player, AxisRange.Full);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // If the list grew or shrank, the stored index may now point to a different row, or past
        // the end, which falls back to the first selectable.
        Button lastSelected = GetButton(selectedRemapButtonIndex);
        if (lastSelected != null)
        {
            SetSelected(lastSelected.gameObject);
        }
        else
        {
            SetFirstSelected();
        }

        // controller support
        HandleControllerSupport();
    }

    /// <summary>
    /// Links the remap rows into an explicit vertical chain: the first goes up to Discard, each
    /// goes down to the next, and the last goes down to Discard. Discard, Apply and Default all go
    /// up to the last row and down to the first. With no rows those links are null.
    /// </summary>
    private void HandleControllerSupport()
    {
        Button prevButton = null;
        for(int i = 0; i < remapButtons.Count; i++)
        {
            Button button = remapButtons[i].GetButton();

            Navigation navigation = button.navigation;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnUp = prevButton ? prevButton : discardButton;
            button.navigation = navigation;

            if (prevButton)
            {
                navigation = prevButton.navigation;
                navigation.mode = Navigation.Mode.Explicit;
                // Keeps the up link set in the previous step and uses Discard only if none was
                // set.
                navigation.selectOnUp = navigation.selectOnUp ? navigation.selectOnUp : discardButton;

                navigation.selectOnDown = button;
                prevButton.navigation = navigation;
            }

            prevButton = button;
        }

        if (prevButton) // handle last selectButton -> discardButton
        {
            Navigation navigation = prevButton.navigation;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnDown = discardButton;
            prevButton.navigation = navigation;
        }

        if (discardButton)
        {
            Navigation navigation = discardButton.navigation;
            navigation.mode = Navigation.Mode.Explicit;
            // The footer buttons wrap the chain, so moving down from any of them returns to the
            // top row.
            navigation.selectOnUp = prevButton;
            navigation.selectOnDown = GetButton(0);
            discardButton.navigation = navigation;
        }

        if (applyButton)
        {
            Navigation navigation = applyButton.navigation;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnUp = prevButton;
            navigation.selectOnDown = GetButton(0);
            applyButton.navigation = navigation;
        }

        if (defaultButton)
        {
            Navigation navigation = defaultButton.navigation;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnUp = prevButton;
            navigation.selectOnDown = GetButton(0);
            defaultButton.navigation = navigation;
        }
    }

    /// <summary>
    /// Without bAllowedToRemap no click handler is attached, so the rows only display the current
    /// bindings.
    /// </summary>
    private void CreateUIButton(InputAction action, InputMapCategory mapCategory, Player player, AxisRange axisRange)
    {
        UIRemapButton button = Instantiate(remapButtonPrefab, content, false);
        if (bAllowedToRemap)
        {
            button.onButtonClicked += OnRemapButtonClicked;
        }

        Button _ = button.GetButton();
        button.Set(action, mapCategory, axisRange, player);
        remapButtons.Add(button);
    }

    /// <summary>
    /// The index is stored before the coroutine starts, so PopulateButtons can reselect this row
    /// once a mapping rebuilds the list.
    /// </summary>
    private void OnRemapButtonClicked(UIRemapButton button, InputAction action, InputMapCategory mapCategory, AxisRange axisRange)
    {
        if (listeningInputCoroutine != null)
        {
            StopCoroutine(listeningInputCoroutine);
        }

        selectedRemapButtonIndex = remapButtons.IndexOf(button);
        listeningInputCoroutine = StartCoroutine(ListeningInput(action, mapCategory, axisRange));

        SetListening(true);
    }

    /// <summary>
    /// Disabling the UI map category while listening keeps the captured press from also navigating
    /// or submitting, and every button is made non-interactable for the same span.
    /// bStopMappingListening is false only from OnHandleConflict, where the mappers must stay alive
    /// to receive the conflict answer.
    /// </summary>
    private void SetListening(bool bListening, bool bStopMappingListening = true)
    {
        if (playerController)
        {
            PlayerControllerInputManager playerControllerInput = playerController.GetPlayerControllerInputManager();
            if (playerControllerInput)
            {
                Player player = playerControllerInput.GetRewiredPlayer();
                if (player != null)
                {
                    if (bListening)
                    {
                        player.controllers.maps.SetMapsEnabled(false, UICategory);
                    }
                    else
                    {
                        player.controllers.maps.SetMapsEnabled(true, UICategory);
                    }
                }
            }
        }

        if (applyButton)
        {
            applyButton.interactable = !bListening;
        }
        if (defaultButton)
        {
            defaultButton.interactable = !bListening;
        }
        if (discardButton)
        {
            discardButton.interactable = !bListening;
        }

        if (bStopMappingListening)
        {
            if (inputMapper != null)
            {
                inputMapper.Stop();
            }
            if (inputMapper_Mouse != null)
            {
                inputMapper_Mouse.Stop();
            }
        }

        if (listeningGameobject)
        {
            listeningGameobject.SetActive(bListening);
        }

        foreach (UIRemapButton button in remapButtons)
        {
            Button _ = button.GetButton();
            _.interactable = !bListening;
        }
    }

    /// <summary>
    /// If playerController is null or has no Rewired player, currentController and bAllowedToRemap
    /// keep their previous values.
    /// </summary>
    public void Show(PlayerController playerController)
    {
        this.playerController = playerController;

        if (playerController)
        {
            PlayerControllerInputManager playerControllerInput = playerController.GetPlayerControllerInputManager();
            if (playerControllerInput)
            {
                Player player = playerControllerInput.GetRewiredPlayer();
                if (player != null)
                {
                    currentController = player.controllers.GetLastActiveController();
                    bAllowedToRemap = (currentController != null &&
                        (currentController.type == ControllerType.Keyboard ||
                        currentController.type == ControllerType.Mouse));
                }
            }
        }

        Show();
    }
    /// <summary>
    /// Clears any listening state before the rebuild. Discard stays visible so a gamepad user can
    /// still leave, while Apply and Default are hidden.
    /// </summary>
    public override void Show()
    {
        base.Show();

        SetListening(false);
        PopulateButtons();

        // hide the buttons if they're not allowed to remap (ie using controller)
        if (applyButton)
        {
            applyButton.gameObject.SetActive(bAllowedToRemap);
        }
        if (defaultButton)
        {
            defaultButton.gameObject.SetActive(bAllowedToRemap);
        }
    }

    public override void Hide()
    {
        base.Hide();

        SetListening(false);
    }

    /// <summary>
    /// Reloading the user data store throws away unsaved changes held in the Rewired player, and
    /// saving then rewrites the reloaded data. Because OnDisable also calls this, edits not yet
    /// saved by Apply or Default are lost when the component is disabled.
    /// </summary>
    private void Discard()
    {
        inputMapper.Clear();

        // undo any mapping changes if any
        if (ReInput.userDataStore != null && SaveGameManager.InstanceExists)
        {
            ReInput.userDataStore.Load();
            SaveGameManager.Instance.SaveAll();
            SaveGameManager.Instance.ApplyAllSettings();
        }
    }

    private void OnDiscardButtonClicked()
    {
        Discard();

        Hide();
        if (controlsCanvas)
        {
            controlsCanvas.Hide();
        }
        UnitySingleton<UIPauseMenuCanvas>.Instance.ShowPauseMenu(playerController);
    }

    /// <summary>
    /// Saving comes first, so any later Discard reloads these bindings rather than the earlier
    /// ones.
    /// </summary>
    private void OnApplyButtonClicked()
    {
        ReInput.userDataStore.Save();
        SaveGameManager.Instance.SaveAll();
        SaveGameManager.Instance.ApplyAllSettings();

        Hide();
        if (controlsCanvas)
        {
            controlsCanvas.Hide();
        }
        UnitySingleton<UIPauseMenuCanvas>.Instance.ShowPauseMenu(playerController);
    }

    /// <summary>
    /// Defaults are applied and saved at once, without Apply. If the store is not a
    /// WobblyRewiredUserDataStore, nothing is reset but the panel still closes.
    /// </summary>
    private void OnDefaultButtonClicked()
    {
        WobblyRewiredUserDataStore wobblyUserDataStore = ReInput.userDataStore as WobblyRewiredUserDataStore;
        if (wobblyUserDataStore && playerController)
        {
            PlayerControllerInputManager playerControllerInput = playerController.GetPlayerControllerInputManager();
            if (playerControllerInput)
            {
                wobblyUserDataStore.Default(playerControllerInput.GetRewiredPlayer());
                wobblyUserDataStore.Save();

                SaveGameManager.Instance.SaveAll();
                SaveGameManager.Instance.ApplyAllSettings();
            }
        }

        Hide();
        if (controlsCanvas)
        {
            controlsCanvas.Hide();
        }
        UnitySingleton<UIPauseMenuCanvas>.Instance.ShowPauseMenu(playerController);
    }

    /// <summary>
    /// Picks one controller: the last active one of controllerType if given, otherwise the last
    /// active one, with a mouse swapped for the keyboard when bIgnoreMouse is set. It then finds
    /// that controller's map for the category in the Default layout and the first binding of the
    /// action that ShowInField accepts for axisRange. The result is true when a map was found even
    /// if no binding matched; elementMap is then null and the mapper gets nothing to replace.
    /// Example: a keyboard map with no binding for the action yields true and a null elementMap.
    /// </summary>
    private bool GetControllerMap(InputAction inputAction, InputMapCategory mapCategory, AxisRange axisRange, out ControllerMap controllerMap, out ActionElementMap elementMap, bool bIgnoreMouse = true, ControllerType? controllerType = null)
    {
        controllerMap = null;
        elementMap = null;

        if (playerController == null)
        {
            return false;
        }

        PlayerControllerInputManager playerControllerInput = playerController.GetPlayerControllerInputManager();
        if (playerControllerInput)
        {
            Player player = playerControllerInput.GetRewiredPlayer();
            if (player != null)
            {
                Controller controller;
                if (controllerType != null)
                {
                    controller = player.controllers.GetLastActiveController(controllerType.Value);
                }
                else
                {
                    controller = player.controllers.GetLastActiveController();
                    if (controller.type == ControllerType.Mouse && bIgnoreMouse)
                    {
                        controller = player.controllers.GetLastActiveController(ControllerType.Keyboard);
                    }
                }

                List<Controller> controllers = new List<Controller>();
                controllers.Add(controller);

                foreach (Controller con in controllers)
                {
                    if (con == null || (con.type == ControllerType.Mouse && bIgnoreMouse))
                    {
                        continue;
                    }
                    if (controllerType == null || con.type == controllerType.Value)
                    {
                        // find the default layout of this controller
                        int layoutId = ReInput.mapping.GetLayoutId(con.type, Default_Layout);

                        // get the controller map in this category and layout
                        controllerMap = player.controllers.maps.GetMap(con.type, con.id, mapCategory.id, layoutId);
                        if (controllerMap != null)
                        {
                            ActionElementMap[] actionElementMaps = controllerMap.GetElementMapsWithAction(inputAction.id);
                            if (actionElementMaps != null)
                            {
                                foreach (ActionElementMap actionElementMap in actionElementMaps)
                                {
                                    if (actionElementMap.ShowInField(axisRange))
                                    {
                                        elementMap = actionElementMap;
                                        break;
                                    }
                                }
                            }

                            if (elementMap != null)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
        }

        return controllerMap != null;
    }

    /// <summary>
    /// Out-of-range indices, including -1 from IndexOf, return null rather than throwing.
    /// </summary>
    private Button GetButton(int index)
    {
        if (index < 0 || index >= remapButtons.Count)
        {
            return null;
        }

        return remapButtons[index].GetButton();
    }

    /// <summary>
    /// A joystick must be the exact device seen in Show, while keyboard and mouse count as one, so
    /// switching between those two still passes.
    /// </summary>
    private bool IsUsingSameController()
    {
        if (playerController)
        {
            PlayerControllerInputManager playerControllerInput = playerController.GetPlayerControllerInputManager();
            if (playerControllerInput && currentController != null)
            {
                Player player = playerControllerInput.GetRewiredPlayer();
                if (player != null)
                {
                    Controller controller = player.controllers.GetLastActiveController();
                    if (controller != null)
                    {
                        if (currentController.type == ControllerType.Joystick)
                        {
                            return controller == currentController;
                        }
                        else
                        {
                            return controller.type == ControllerType.Keyboard || controller.type == ControllerType.Mouse;
                        }
                    }
                }
            }
        }

        return false;
    }

    private IEnumerator ListeningInput(InputAction inputAction, InputMapCategory mapCategory, AxisRange axisRange)
    {
        // Waiting a frame keeps the mappers from starting in the same frame as the click that
        // began listening.
        yield return null; // delay 1 frame

        bool bOk = false;

        // If the player switched devices since Show, neither mapper starts and listening is turned
        // off below.
        if (IsUsingSameController())
        {
            ControllerMap controllerMap;
            ActionElementMap actionElementMap;
            if (GetControllerMap(inputAction, mapCategory, axisRange, out controllerMap, out actionElementMap))
            {
                inputMapper.Start(
                    new InputMapper.Context()
                    {
                        actionId = inputAction.id,
                        controllerMap = controllerMap,
                        actionRange = axisRange,
                        actionElementMapToReplace = actionElementMap
                    });
                bOk = true;
            }

            // The mouse map is looked up separately, so a mouse button can also answer the same
            // request while the keyboard mapper runs.
            if (GetControllerMap(inputAction, mapCategory, axisRange, out controllerMap, out actionElementMap, false, ControllerType.Mouse))
            {
                inputMapper_Mouse.Start(
                    new InputMapper.Context()
                    {
                        actionId = inputAction.id,
                        controllerMap = controllerMap,
                        actionRange = axisRange,
                        actionElementMapToReplace = actionElementMap
                    });
                bOk = true;
            }
        }

        // Nothing started, so the UI is restored straight away instead of waiting for a stop
        // event.
        if (!bOk)
        {
            SetListening(false);
        }
    }
}
