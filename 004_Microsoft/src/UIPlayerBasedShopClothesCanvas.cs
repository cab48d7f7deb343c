/*
 * Runs the clothes shop screen for one player: a tabbed grid of clothing icons built from the
 * shop's catalog, a rotatable rendered preview of the player, and a price label. Show(ClothesShop)
 * stores the shop, and the base Show then opens the Hat tab, hooks the LB/RB shoulder inputs and
 * fills in the preview and price. Hide(ClothesShop) reverses the cursor, input, money and minimap
 * changes. Changing tab destroys the current icons, rebuilds them one frame later and wires
 * explicit gamepad navigation between the icons and the apply and back buttons. Clicking an icon
 * tries clothes on, or discards the current slot, through the shop.
 */
using Rewired;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.AddressableAssets;

public class UIPlayerBasedShopClothesCanvas : UIPlayerBasedCanvas
{
    /// <summary>
    /// Minimum number of grid cells. After the real icons are made, empty placeholder icons are
    /// added until the count reaches this value.
    /// </summary>
    [SerializeField] private int minIconSlots = 12;
    [SerializeField] private UIClothingIcon uiClothingIconPrefab;
    [SerializeField] private GameObject uiEmptyClothingIconPrefab;
    [SerializeField] private GridLayoutGroup gridLayout;
    [SerializeField] private Transform content;
    [SerializeField] private RawImage playerImage;
    [SerializeField] private Button applyButton;
    [SerializeField] private Button backButton;
    [SerializeField] private Button lbButton;
    [SerializeField] private Button rbButton;
    [SerializeField] private Button[] tabButtons;
    [SerializeField] private TextMeshProUGUI clothesPriceText;
    [SerializeField] private LocalizedString freeText;
    [SerializeField] private AssetReference noneClothingPiecePrefab;

    private ClothingSelectionType selectionType;
    private ClothesShop clothesShop;

    // ---------------------------------------------------------------------------------
    // Unity functions
    // ---------------------------------------------------------------------------------
    protected override void Awake()
    {
        base.Awake();

        if (lbButton)
        {
            // LB and RB clicks, whether from the mouse or from the bumpers via OnLBPressed and
            // OnRBPressed, play the submit sound and step one tab back or forward.
            lbButton.onClick.AddListener(() =>
            {
                UIButtonSound buttonSound = lbButton.GetComponent<UIButtonSound>();
                if (buttonSound)
                {
                    buttonSound.PlaySubmit();
                }
                PreviousSelection();
            });
        }

        if (rbButton)
        {
            rbButton.onClick.AddListener(() =>
            {
                UIButtonSound buttonSound = rbButton.GetComponent<UIButtonSound>();
                if (buttonSound)
                {
                    buttonSound.PlaySubmit();
                }
                NextSelection();
            });
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // The event is static, so OnDisable removes the handler again; otherwise a disabled canvas
        // would keep receiving settings changes.
        SaveGameManager.onApplySettings += OnApplySettings;
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        SaveGameManager.onApplySettings -= OnApplySettings;
    }

    private void OnApplySettings()
    {
        // Rebuilds the icons of the current tab without changing which tab is open.
        Refresh();
    }

    public void Show(ClothesShop clothesShop)
    {
        // When the shop is already open the call is ignored, so the stored shop is not swapped
        // mid-session and the shoulder callbacks are not added twice.
        if (IsShowing())
        {
            return;
        }

        // Stored before Show() because Show() reads clothesShop for the preview texture and the
        // price.
        this.clothesShop = clothesShop;

        Show();

        SetCursorVisible(true);
        // The menu takes the cursor and gameplay input while open, and Hide(ClothesShop) restores
        // both.
        SetGameplayInputEnabled(false);

        UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();

        if (gameplayCanvas)
        {
            UIPlayerBasedGameplayGenericCanvas genericCanvas = gameplayCanvas.GetGenericCanvas();
            
            if (genericCanvas)
            {
                genericCanvas.ShowMoney(this);
            }
        }

        if (playerController)
        {
            playerController.SetMinimapVisible(false);
        }
    }

    public override void Show()
    {
        base.Show();

        // Every opening starts on the Hat tab, whichever tab was open last.
        SetSelection(ClothingSelectionType.Hat);

        AddLBPressedCallback(OnLBPressed);
        AddRBPressedCallback(OnRBPressed);

        // Sets LB/RB button visibility for the controller in use at the moment of opening.
        OnActiveControllerTypeChanged(GetActiveControllerType());

        if (playerImage && clothesShop)
        {
            // The preview shows the player through a render texture that the shop provides for
            // this controller.
            playerImage.texture = clothesShop.GetPlayerRenderTexture(playerController);
        }
        if (clothesShop)
        {
            UpdatePriceText(clothesShop.GetOverallPrice(playerController));
        }
    }



    private void Refresh()
    {
        SetSelection(selectionType);
    }

    /// <summary>
    /// The clothesShop argument is not used; the canvas closes whichever shop it was opened with.
    /// </summary>
    public void Hide(ClothesShop clothesShop)
    {
        if (!IsShowing())
        {
            return;
        }

        // The callbacks added in Show() are removed first, so shoulder presses stop changing tabs
        // once the canvas is hidden.
        RemoveLBPressedCallback(OnLBPressed);
        RemoveRBPressedCallback(OnRBPressed);

        Hide();

        SetCursorVisible(false);
        SetGameplayInputEnabled(true);

        UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();

        if (gameplayCanvas)
        {
            UIPlayerBasedGameplayGenericCanvas genericCanvas = gameplayCanvas.GetGenericCanvas();

            if (genericCanvas)
            {
                genericCanvas.HideMoney(this);
            }
        }

        if (playerController)
        {
            playerController.SetMinimapVisible(true);
        }
    }

    public void Buy()
    {
        // Buy and Back both forward to the shop with this canvas's player, and do nothing when no
        // shop is stored.
        clothesShop?.Buy(GetPlayerController());
    }

    public void Back()
    {
        clothesShop?.StopShopping(GetPlayerController());
    }

    private void UpdatePriceText(int price)
    {
        if (clothesPriceText)
        {
            // A zero total shows the localized free text. Any other value gets a dollar sign, e.g.
            // 150 becomes "$150".
            if (price == 0)
            {
                clothesPriceText.text = freeText.GetLocalizedString();
            }
            else
            {
                clothesPriceText.text = "$" + price.ToString();
            }
        }
    }

    /// <summary>
    /// Keeps the LB/RB buttons in step when the player switches between gamepad and mouse or
    /// keyboard.
    /// </summary>
    protected override void OnLastActiveControllerChanged(ControllerType controllerType, Controller controller)
    {
        base.OnLastActiveControllerChanged(controllerType, controller);

        OnActiveControllerTypeChanged(controllerType);
    }

    private void OnActiveControllerTypeChanged(ControllerType controllerType)
    {
        // The on-screen LB/RB buttons appear only for a joystick; mouse, keyboard and any other
        // type hide them.
        switch (controllerType)
        {
            case ControllerType.Joystick:
                if (lbButton)
                {
                    lbButton.gameObject.SetActive(true);
                }

                if (rbButton)
                {
                    rbButton.gameObject.SetActive(true);
                }
                break;

            case ControllerType.Mouse:
            case ControllerType.Keyboard:
            default:
                if (lbButton)
                {
                    lbButton.gameObject.SetActive(false);
                }

                if (rbButton)
                {
                    rbButton.gameObject.SetActive(false);
                }
                break;
        }
    }

    private void OnRBPressed()
    {
        if (rbButton)
        {
            // Submitting the on-screen button runs the onClick listener set up in Awake, so a
            // bumper press plays the same sound and changes tab just as a click does.
            rbButton.OnSubmit(null);
        }
    }

    private void OnLBPressed()
    {
        if (lbButton)
        {
            lbButton.OnSubmit(null);
        }
    }

    private void Update()
    {
        // Nothing happens without a Rewired player for this canvas.
        Player player = GetRewiredPlayer();
        if (player != null)
        {
            // With mouse or keyboard, the preview turns only while the left button is held over
            // the player image. With a joystick, the stick turns it with no such check.
            if (GetActiveControllerType() != ControllerType.Joystick)
            {
                bool bTouchedRenderTexture = false;

                // user pressed left click (mouse)
                if (Input.GetMouseButton(0) && playerImage)
                {
                    // raycast
                    eventDataCurrentPosition.position = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
                    // The pointer data and result list are reused fields, so the results are
                    // cleared before each raycast.
                    results.Clear();

                    // RaycastAll returns every UI object under the pointer, so the image counts as
                    // touched even when another element lies above it.
                    EventSystem.current.RaycastAll(eventDataCurrentPosition, results);

                    for (int i = 0; i < results.Count; i++)
                    {
                        // we touched the renderTexture
                        if (results[i].gameObject == playerImage.gameObject)
                        {
                            bTouchedRenderTexture = true;
                        }
                    }
                }

                // if we didnt touch the render texture, do nothing
                if (!bTouchedRenderTexture)
                {
                    return;
                }
            }

            float rightStickX;
            if (GetActiveControllerType() != ControllerType.Joystick)
            {
                // Mouse input is scaled by 10 before the shared RotatePlayer factor. For example,
                // an axis value of 0.2 adds 0.2 × 10 × 5 = 10 to the target rotation, while the
                // same stick value adds 1.
                rightStickX = player.GetAxisRelative("LookDeltaX", 50) * 10;
            }
            else
            {
                rightStickX = player.GetAxisRelative("LookDeltaX", 50);
            }

            if (clothesShop)
            {
                // The rotation is accumulated on the shop, per player controller, rather than in
                // this canvas.
                clothesShop.SetTargetRotationValue(playerController, clothesShop.GetTargetRotationValue(playerController) + rightStickX * RotatePlayer);
            }
        }
    }

    // ---------------------------------------------------------------------------------
    // User functions
    // ---------------------------------------------------------------------------------

    public void ShowHats()
    {
        SetSelection(ClothingSelectionType.Hat);
    }

    public void ShowTops()
    {
        SetSelection(ClothingSelectionType.Top);
    }

    public void ShowBottoms()
    {
        SetSelection(ClothingSelectionType.Bottom);
    }

    public void ShowOutfits()
    {
        SetSelection(ClothingSelectionType.Outfit);
    }

    public void SetSelection(ClothingSelectionType selectionType)
    {
        // Stored even when no shop is set, so Refresh and tab stepping keep the current tab.
        this.selectionType = selectionType;

        if (clothesShop)
        {
            // Object.Destroy takes effect at the end of the frame, so the new icons are created
            // one frame later, after the old ones have left the content.
            DestroyAllIcons();

            ShopClothesTypeCatalog data = clothesShop.GetCatalog(selectionType);
            // The catalog is fetched now, so the coroutine builds the tab chosen at this call even
            // if selectionType changes before the next frame.
            StartCoroutine(DoCreateNextFrame());

            IEnumerator DoCreateNextFrame()
            {
                yield return null;

                CreateButtonIcons(data);
            }
        }

        // Tab buttons are offset by one from the enum's underlying value: value 1 highlights
        // tabButtons[0] and value 2 highlights tabButtons[1]. The active tab gets its highlighted
        // sprite and every other tab its disabled sprite.
        int selectionTypeIndex = (byte) selectionType;
        for (int i = 0; i < tabButtons.Length; i++)
        {
            Button button = tabButtons[i];

            if (!button)
            {
                continue;
            }

            Image image = button.GetComponent<Image>();

            if (!image)
            {
                continue;
            }

            image.sprite = selectionTypeIndex - 1 == i ? button.spriteState.highlightedSprite : button.spriteState.disabledSprite;
        }

        SetFirstSelected();
    }

    public void NextSelection()
    {
        int selection = (byte) selectionType;
        selection++;

        // Only underlying values 1 to count − 2 are cycled, and stepping past count − 2 wraps to
        // 1, so value 0 and the last enum value are never reached here. For example, with six
        // values the order is 1, 2, 3, 4, 1.
        if (selection >= System.Enum.GetValues(typeof(ClothingSelectionType)).Length - 1)
        {
            selection = 1;
        }
        selectionType = (ClothingSelectionType) (byte) selection;

        SetSelection(selectionType);
    }

    public void PreviousSelection()
    {
        int selection = (byte) selectionType;
        selection--;

        // Stepping below 1 wraps to count − 2, the highest value NextSelection reaches.
        if (selection <= 0)
        {
            selection = System.Enum.GetValues(typeof(ClothingSelectionType)).Length - 2;
        }
        selectionType = (ClothingSelectionType) (byte) selection;

        SetSelection(selectionType);
    }

    private void CreateButtonIcons(ShopClothesTypeCatalog clothingPieces)
    {
        // Without either prefab no icons are built at all, not even placeholders.
        if (!uiClothingIconPrefab || !uiEmptyClothingIconPrefab)
        {
            return;
        }

        // create none button
        if (noneClothingPiecePrefab != null)
        {
            UIClothingIcon uiClothingIcon = Instantiate(uiClothingIconPrefab, content, false);
            if (uiClothingIcon)
            {
                // The none icon comes first, at index 0. Clicking it calls Discard for the tab
                // open at click time and then refreshes the price.
                uiClothingIcon.Assign(UnitySingleton<ClothingManager>.Instance.GetClothingReference(noneClothingPiecePrefab));
                uiClothingIcon.onClothingButtonClicked += (clothingPiece) =>
                {
                    if (clothesShop)
                    {
                        clothesShop.Discard(selectionType, GetPlayerController());
                        UpdatePriceText(clothesShop.GetOverallPrice(playerController));
                    }
                };
                clothingIconInstances.Add(uiClothingIcon.gameObject);
            }
        }

        // create item
        if (clothingPieces != null)
        {
            for (int i = 0; i < clothingPieces.GetCatalogLength(); i++)
            {
                // Null catalog entries are skipped, so icon indices need not match catalog
                // indices.
                if (clothingPieces[i] == null)
                {
                    continue;
                }

                // Each entry's prefab reference is resolved through the ClothingManager singleton
                // into the reference that the icon and TryOn use.
                ClothingAssetReference clothingPiece = UnitySingleton<ClothingManager>.Instance.GetClothingReference(clothingPieces[i].clothingPrefabReference);
                UIClothingIcon uiClothingIcon = Instantiate(uiClothingIconPrefab, content, false);

                if (uiClothingIcon)
                {
                    uiClothingIcon.Assign(clothingPiece);
                    // Regular icons try their piece on; only the none icon discards.
                    uiClothingIcon.onClothingButtonClicked += OnClothingButtonClicked;

                    clothingIconInstances.Add(uiClothingIcon.gameObject);
                }
            }
        }

        // handle navigation inputs
        HandleControllerSupport(clothingIconInstances);

        // create placeholder until the grid has enough item slots for every line
        while (clothingIconInstances.Count < minIconSlots)
        {
            // Placeholders are added after navigation is wired, so they are never navigation
            // targets. For example, with minIconSlots 12 and five icons, seven placeholders fill
            // the grid.
            GameObject iconInstance = Instantiate(uiEmptyClothingIconPrefab, content, false);
            if (iconInstance)
            {
                clothingIconInstances.Add(iconInstance);
            }
        }
    }

    private void HandleControllerSupport(List<GameObject> buttons)
    {
        // Returns the Button inside the instance at index, or null for an index outside the list
        // or a destroyed instance. Callers use null to fall back to the apply or back button.
        Button GetButtonAtIndex(int index)
        {
            if (index < 0 || index >= buttons.Count)
            {
                return null;
            }

            GameObject buttonObject = buttons[index];

            if (buttonObject)
            {
                return buttonObject.GetComponentInChildren<Button>();
            }

            return null;
        }

        // Column count of the grid. The neighbour indices below are computed as if icons fill the
        // grid row by row in list order.
        int columns = gridLayout.GetColumRowCount().x;

        for (int i = 0; i < buttons.Count; i++)
        {
            GameObject buttonObject = buttons[i];
            if (!buttonObject)
            {
                continue;
            }

            Button button = buttonObject.GetComponentInChildren<Button>();
            if (!button)
            {
                continue;
            }

            Selectable left = null;
            Selectable right = null;
            Selectable up = null;
            Selectable down = null;

            // we are at the left of the grid
            int mod = i % columns;
            if (mod == 0)
            {
                // On the first column, left points at index i + columns, the item one row down.
                // Past the end that resolves to null and falls back to applyButton.
                left = GetButtonAtIndex(i + columns > buttons.Count ? buttons.Count : i + columns);

                if (!left)
                {
                    left = applyButton;
                }

                right = GetButtonAtIndex(i + 1);

                if (!right)
                {
                    right = backButton;
                }
            }
            // if we are at the right of the grid
            else if (mod == columns - 1)
            {
                left = GetButtonAtIndex(i - 1);

                if (!left)
                {
                    left = applyButton;
                }

                // On the last column, right always leads to the back button.
                right = backButton;
            }
            else
            {
                left = GetButtonAtIndex(i - 1);

                if (!left)
                {
                    left = applyButton;
                }

                right = GetButtonAtIndex(i + 1);

                if (!right)
                {
                    right = backButton;
                }
            }

            // Items on the top row go up to the back button.
            up = GetButtonAtIndex(i - columns);

            if (!up)
            {
                up = backButton;
            }

            // Down goes to the item directly below when there is one.
            down = GetButtonAtIndex(i + columns);

            if (!down)
            {
                // The loop does not stop early, so down ends as index i + columns − mod, the first
                // item of the next row. For example, with 4 columns, 6 items and i = 3, index 7 is
                // missing and the last step gives index 4. On the first column (mod 0) the loop
                // does not run.
                for (int j = 1; j <= mod; j++)
                {
                    down = GetButtonAtIndex(i + columns - j);
                }
            }

            // If nothing is below, e.g. on the first column of the last row, down falls back to
            // the back button.
            if (!down)
            {
                down = backButton;
            }

            Navigation navigation = button.navigation;
            // Explicit mode makes Unity follow only these four links instead of searching by
            // position.
            navigation.mode = Navigation.Mode.Explicit;

            navigation.selectOnLeft = left;
            navigation.selectOnRight = right;
            navigation.selectOnUp = up;
            navigation.selectOnDown = down;

            button.navigation = navigation;
        }

        // apply button
        if (applyButton)
        {
            Navigation park = applyButton.navigation;
            park.mode = Navigation.Mode.Explicit;

            // Apply links left to back, right and down to the first icon, and up to the last icon;
            // right falls back to back when the list is empty.
            park.selectOnLeft = backButton;
            park.selectOnRight = GetButtonAtIndex(0);

            if (!park.selectOnRight)
            {
                park.selectOnRight = backButton;
            }

            park.selectOnUp = GetButtonAtIndex(buttons.Count - 1);
            park.selectOnDown = GetButtonAtIndex(0);
            applyButton.navigation = park;
        }

        // back button
        if (backButton)
        {
            Navigation park = backButton.navigation;
            park.mode = Navigation.Mode.Explicit;

            // Back mirrors apply: right goes to apply, left to the first icon or to itself when
            // there is none, up to the last icon and down to the first.
            park.selectOnRight = applyButton;
            park.selectOnLeft = GetButtonAtIndex(0);

            if (!park.selectOnLeft)
            {
                park.selectOnLeft = backButton;
            }

            park.selectOnUp = GetButtonAtIndex(buttons.Count - 1);
            park.selectOnDown = GetButtonAtIndex(0);
            backButton.navigation = park;
        }
    }
    
    private void OnClothingButtonClicked(ClothingAssetReference clothingPiece)
    {
        if (clothesShop)
        {
            // The price is re-read after each try-on, so the label follows the pieces tried on so
            // far.
            clothesShop.TryOn(playerController, clothingPiece);
            UpdatePriceText(clothesShop.GetOverallPrice(playerController));
        }
    }

    private void DestroyAllIcons()
    {
        // Placeholders and the none icon are destroyed as well, since every instance was added to
        // this list.
        for (int i = 0; i < clothingIconInstances.Count; i++)
        {
            GameObject iconInstance = clothingIconInstances[i];
            if (iconInstance)
            {
                Destroy(iconInstance);
            }
        }

        clothingIconInstances.Clear();
    }

    /// <summary>
    /// Buffers reused by the raycast in Update every frame.
    /// </summary>
    private readonly PointerEventData eventDataCurrentPosition = new PointerEventData(EventSystem.current);
    private readonly List<RaycastResult> results = new();
    /// <summary>
    /// Every instance placed under content by CreateButtonIcons, in creation order; this order is
    /// the index order that navigation uses.
    /// </summary>
    private readonly List<GameObject> clothingIconInstances = new List<GameObject>();
    /// <summary>
    /// Multiplier applied to the look-axis delta before it is added to the target rotation.
    /// </summary>
    private const float RotatePlayer = 5;
}
