/*
 * Drives a dye-shop screen where the player recolours clothing with hue, saturation and value
 * sliders while turning a rendered view of the player. Awake wires the buttons and sliders once.
 * Show(DyeShop) binds the shop, picks the clothing slot and loads that slot's colour into the
 * sliders. Every slider change is then written straight back to the shop as an HSV colour. Hat,
 * top and bottom tabs choose the slot, and on a joystick the LB/RB buttons cycle through them;
 * Hide undoes the cursor, input, shoulder-button and minimap changes Show makes, so the two must
 * stay paired.
 */
using Rewired;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.UI;

public class UIPlayerBasedShopDyeClothes : UIPlayerBasedElement
{
    /// <summary>
    /// Multiplier applied to each frame's horizontal look delta before it is added to the shop's
    /// target rotation; Update shows a worked value.
    /// </summary>
    private const float RotatePlayer = 5f;

    [Header("Miscs")]
    [SerializeField] private RawImage playerRenderImage = null;
    [SerializeField] private TextMeshProUGUI costText = null;
    [SerializeField] private LocalizedString freeText = null;

    [Header("Buttons")]
    [SerializeField] private RectTransform buttonsParent = null;
    [SerializeField] private Button cancelButton = null;
    [SerializeField] private Button buyButton = null;
    [SerializeField] private Button hatButton = null;
    [SerializeField] private Button topButton = null;
    [SerializeField] private Button bottomButton = null;
    [SerializeField] private Button lbButton = null;
    [SerializeField] private Button rbButton = null;
    [SerializeField] private Button defaultButton = null;

    [Header("Sliders")]
    [SerializeField] private Slider hueSlider = null;
    [SerializeField] private Slider saturationSlider = null;
    [SerializeField] private Slider valueSlider = null;
    [SerializeField] private RawImage hueSliderBackground = null;
    [SerializeField] private RawImage saturationSliderBackground = null;
    [SerializeField] private RawImage valueSliderBackground = null;

    /// <summary>
    /// Created lazily by SetSaturationColour and then refilled in place on every hue change, so one
    /// texture serves the slider for the screen's lifetime.
    /// </summary>
    private Texture2D saturationTexture = null;
    /// <summary>
    /// Fixed order hat, top, bottom; LB/RB cycling steps through this order by index and wraps at
    /// both ends.
    /// </summary>
    private List<Button> tabs = new List<Button>();
    /// <summary>
    /// Pointer data and raycast list are reused by Update on every frame the mouse is held, rather
    /// than being built anew each time.
    /// </summary>
    private PointerEventData eventDataCurrentPosition = new PointerEventData(EventSystem.current);
    private List<RaycastResult> results = new List<RaycastResult>();
    /// <summary>
    /// Tab currently drawn as selected; SetTab deselects it before highlighting the next, and LB/RB
    /// start from its index in tabs.
    /// </summary>
    private Button previousTabButton = null;

    private UIPlayerBasedShopDyeCanvas dyeCanvas = null;
    private DyeShop dyeShop = null;

    protected override void Awake()
    {
        base.Awake();

        if (cancelButton)
        {
            cancelButton.onClick.AddListener(OnCancelButtonClicked);
        }

        if (buyButton)
        {
            buyButton.onClick.AddListener(OnBuyButtonClicked);
        }

        if (hatButton)
        {
            hatButton.onClick.AddListener(OnHatButtonClicked);
        }

        if (topButton)
        {
            topButton.onClick.AddListener(OnTopButtonClicked);
        }

        if (bottomButton)
        {
            bottomButton.onClick.AddListener(OnBottomButtonClicked);
        }

        if (defaultButton)
        {
            defaultButton.onClick.AddListener(OnDefaultButtonClicked);
        }

        // Entries are added even if unassigned, which keeps hat, top and bottom at indices 0, 1
        // and 2; SetTab and the LB/RB handlers skip null entries.
        tabs.Add(hatButton);
        tabs.Add(topButton);
        tabs.Add(bottomButton);

        // Each tab gets a second click listener after its slot handler above, so a click first
        // changes the selected clothing and then moves the tab highlight. The local copy of
        // tabs[i] gives each lambda its own button.
        for (int i = 0; i < tabs.Count; i++)
        {
            Button tabButton = tabs[i];
            if (tabButton)
            {
                tabButton.onClick.AddListener(() =>
                {
                    SetTab(tabButton);
                });
            }
        }

        if (lbButton)
        {
            lbButton.onClick.AddListener(OnLBButtonClicked);
        }

        if (rbButton)
        {
            rbButton.onClick.AddListener(OnRBButtonClicked);
        }

        if (hueSliderBackground)
        {
            hueSliderBackground.texture = CreateHueTexture();
        }

        if (valueSliderBackground)
        {
            valueSliderBackground.texture = CreateValueTexture();
        }

        // The saturation strip starts from the hue slider's current value, before any slider
        // listener is attached; OnHueSliderChanged keeps it in step afterwards.
        SetSaturationColour(GetHueColour());

        if (hueSlider)
        {
            hueSlider.onValueChanged.AddListener(OnHueSliderChanged);
        }

        if (saturationSlider)
        {
            saturationSlider.onValueChanged.AddListener(OnSaturationSliderChanged);
        }

        if (valueSlider)
        {
            valueSlider.onValueChanged.AddListener(OnValueSliderChanged);
        }
    }

    public void Initialize(UIPlayerBasedShopDyeCanvas dyeCanvas)
    {
        this.dyeCanvas = dyeCanvas;
    }

    public void Show(DyeShop dyeShop)
    {
        // Base Show runs first, then the shop is stored; Show() itself does not read dyeShop.
        Show();

        this.dyeShop = dyeShop;
        if (playerRenderImage)
        {
            playerRenderImage.texture = dyeShop.GetPlayerRenderTexture();
        }

        if (dyeShop)
        {
            // While an outfit is worn, the hat/top/bottom tab row is hidden and the Outfit slot is
            // chosen; otherwise the hat slot is chosen to match the hat tab highlighted just
            // below.
            bool isWearingOutfit = dyeShop.IsWearingOutfit();

            if (buttonsParent)
            {
                buttonsParent.gameObject.SetActive(!isWearingOutfit);
            }

            // The hat tab is highlighted in both cases, even when its row is hidden for an outfit.
            SetTab(hatButton);

            if (isWearingOutfit)
            {
                SetSelectedClothes(ClothingSelectionType.Outfit);
            }
            else
            {
                SetSelectedClothes(ClothingSelectionType.Hat);
            }
        }

        if (costText)
        {
            int cost = dyeShop.GetCost();
            // A positive cost shows as "$" plus the number, so 25 gives "$25"; zero or less shows
            // "$" followed by the localized free text.
            if (cost > 0)
            {
                costText.text = "$" + cost.ToString();
            }
            else
            {
                costText.text = "$" + freeText.GetLocalizedString();
            }
        }
    }

    public void Hide(DyeShop dyeShop)
    {
        Hide();
    }

    public override void Show()
    {
        base.Show();

        // Cursor on and gameplay input off while the screen is open; Hide reverses both.
        SetCursorVisible(true);
        SetGameplayInputEnabled(false);

        // Controller shoulder presses are routed to the on-screen LB/RB buttons; Hide removes
        // these same delegates, so Show and Hide must stay paired.
        AddLBPressedCallback(OnLBPressed);
        AddRBPressedCallback(OnRBPressed);

        if (playerController)
        {
            playerController.SetMinimapVisible(false);
        }

        SetSelected(gameObject);

        // Shoulder-button visibility depends on the active controller, so it is set on every Show
        // as well as on each controller change.
        CheckLBRBVisible();
    }

    public override void Hide()
    {
        base.Hide();

        SetCursorVisible(false);
        SetGameplayInputEnabled(true);

        RemoveLBPressedCallback(OnLBPressed);
        RemoveRBPressedCallback(OnRBPressed);

        if (playerController)
        {
            playerController.SetMinimapVisible(true);
        }
    }

    private void Update()
    {
        // Update does nothing until a Rewired player is available.
        Rewired.Player player = GetRewiredPlayer();

        if (player != null)
        {
            float deltaX;

            // With mouse or keyboard, the model turns only while the left button is held and a UI
            // raycast at the cursor hits the player render image; dragging anywhere else is
            // ignored.
            if (GetActiveControllerType() != Rewired.ControllerType.Joystick)
            {
                bool performMove = false;
                if (Input.GetMouseButton(0))
                {
                    if (playerRenderImage)
                    {
                        eventDataCurrentPosition.position = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
                        results.Clear();
                        EventSystem.current.RaycastAll(eventDataCurrentPosition, results);

                        for (int i = 0; i < results.Count; i++)
                        {
                            if (results[i].gameObject == playerRenderImage.gameObject)
                            {
                                performMove = true;
                            }
                        }
                    }
                }

                // Returning here leaves the target rotation unchanged for this frame.
                if (performMove == false)
                {
                    return;
                }

                // Mouse delta gets an extra factor of 10 on top of RotatePlayer: an axis reading
                // of 0.2 adds 0.2 × 10 × 5 = 10 to the target rotation, while a joystick reading
                // of 0.2 adds only 0.2 × 5 = 1.
                deltaX = RewiredExtensions.GetAxisRelative(player, "LookDeltaX", 50f) * 10.0f;
            }
            else
            {
                // Joystick input rotates on every frame, with no hit test.
                deltaX = RewiredExtensions.GetAxisRelative(player, "LookDeltaX", 50f);
            }

            // Rotation accumulates: the shop's current target is read back and this frame's delta
            // is added to it.
            if (dyeShop)
            {
                dyeShop.SetTargetRotationValue(dyeShop.GetTargetRotationValue() + (deltaX * RotatePlayer));
            }
        }
    }

    protected override void OnLastActiveControllerChanged(Rewired.Controller controller)
    {
        base.OnLastActiveControllerChanged(controller);

        CheckLBRBVisible();
    }

    private Texture2D CreateHueTexture()
    {
        // Red sits at both ends because HSV hue 0 and hue 1 are the same colour, so the strip
        // spans the slider's full 0 to 1 range.
        Color[] colors = {
            new Color(1, 0, 0), // red
            new Color(1, 1, 0), // yellow
            new Color(0, 1, 0), // green
            new Color(0, 1, 1), // cyan
            new Color(0, 0, 1), // blue
            new Color(1, 0, 1), // magenta
            new Color(1, 0, 0)  // red
        };

        Texture2D texture = new Texture2D(colors.Length, 1)
        {
            name = "Hue Texture",
        };

        texture.SetPixels(colors);
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.Apply();

        return texture;
    }

    private Texture2D CreateValueTexture()
    {
        // Two texels from black to white mirror the value slider's 0 to 1 range.
        Color[] colors = { Color.black, Color.white };

        Texture2D texture = new Texture2D(colors.Length, 1)
        {
            name = "Value Texture",
        };

        texture.SetPixels(colors);
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.Apply();

        return texture;
    }

    /// <summary>
    /// Saturation runs from white at 0 to the pure hue passed in at 1, so this strip has to be
    /// redrawn whenever the hue slider moves.
    /// </summary>
    private void SetSaturationColour(Color hueColor)
    {
        if (saturationTexture == null)
        {
            saturationTexture = new Texture2D(2, 1);
            saturationTexture.name = "Saturation Texture";
        }

        Color[] colors = { Color.white, hueColor };
        if (saturationTexture)
        {
            saturationTexture.SetPixels(colors);
            saturationTexture.wrapMode = TextureWrapMode.Repeat;
            saturationTexture.Apply();
        }

        if (saturationSliderBackground)
        {
            saturationSliderBackground.texture = saturationTexture;
        }
    }

    private void CheckLBRBVisible()
    {
        // LB/RB are shown only for a joystick; if either button is unassigned, neither one is
        // touched.
        if (GetActiveControllerType() == Rewired.ControllerType.Joystick)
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

    /// <summary>
    /// Changing the slot also loads that slot's stored colour into the sliders through SetColour,
    /// and the slider listeners then write that colour back to the shop.
    /// </summary>
    private void SetSelectedClothes(ClothingSelectionType selectionType)
    {
        if (dyeShop)
        {
            dyeShop.SetSelectedClothes(selectionType);
            SetColour(dyeShop.GetCurrentClothingColor(playerController));
        }
    }

    private void SetTab(Button tabButton)
    {
        // A null tab is ignored and the previous highlight stays in place.
        if (!tabButton)
        {
            return;
        }

        if (previousTabButton)
        {
            // Select and deselect are called directly on the buttons to draw the tab highlight,
            // separately from whatever the event system has selected.
            previousTabButton.OnDeselect(new BaseEventData(EventSystem.current));
        }

        tabButton.OnSelect(new BaseEventData(EventSystem.current));

        previousTabButton = tabButton;
    }

    private void OnRBButtonClicked()
    {
        UIButtonSound uiButtonSound = rbButton.GetComponent<UIButtonSound>();
        if (uiButtonSound)
        {
            uiButtonSound.PlaySubmit();
        }

        // RB steps forward and wraps, so with three tabs index 2 becomes 0. If the highlighted tab
        // is not in the list, IndexOf gives -1 and nothing happens.
        int previousTabIndex = tabs.IndexOf(previousTabButton);

        if (previousTabIndex >= 0 && previousTabIndex < tabs.Count)
        {
            previousTabIndex += 1;
            if (previousTabIndex >= tabs.Count)
            {
                previousTabIndex = 0;
            }

            Button nextTabButton = tabs[previousTabIndex];
            if (nextTabButton)
            {
                // Submitting the tab fires its onClick, which runs the same slot handler and
                // SetTab as a mouse click.
                nextTabButton.OnSubmit(new BaseEventData(EventSystem.current));
            }
        }
    }

    private void OnLBButtonClicked()
    {
        UIButtonSound uiButtonSound = lbButton.GetComponent<UIButtonSound>();
        if (uiButtonSound)
        {
            uiButtonSound.PlaySubmit();
        }

        // LB steps backward and wraps, so index 0 becomes tabs.Count - 1, which is 2 with three
        // tabs.
        int previousTabIndex = tabs.IndexOf(previousTabButton);

        if (previousTabIndex >= 0 && previousTabIndex < tabs.Count)
        {
            previousTabIndex -= 1;
            if (previousTabIndex < 0)
            {
                previousTabIndex = tabs.Count - 1;
            }

            Button nextTabButton = tabs[previousTabIndex];
            if (nextTabButton)
            {
                nextTabButton.OnSubmit(new BaseEventData(EventSystem.current));
            }
        }
    }

    private void OnRBPressed()
    {
        if (rbButton)
        {
            // Submitting the on-screen RB button reuses its click handler, so the sound and tab
            // change match a mouse click.
            rbButton.OnSubmit(new BaseEventData(EventSystem.current));
        }
    }

    private void OnLBPressed()
    {
        if (lbButton)
        {
            lbButton.OnSubmit(new BaseEventData(EventSystem.current));
        }
    }

    private void OnDefaultButtonClicked()
    {
        // Set clothing back to default
        if(dyeShop)
        {
            // After the reset, the sliders are reloaded from the slot's colour so they show the
            // default.
            dyeShop.SetCurrentClothingToDefault();
        }
        SetColour(dyeShop.GetCurrentClothingColor(playerController));
    }

    private void OnBottomButtonClicked()
    {
        SetSelectedClothes(ClothingSelectionType.Bottom);
    }

    private void OnTopButtonClicked()
    {
        SetSelectedClothes(ClothingSelectionType.Top);
    }

    private void OnHatButtonClicked()
    {
        SetSelectedClothes(ClothingSelectionType.Hat);
    }

    private void OnHueSliderChanged(float hue)
    {
        // Hue is the only slider that changes the saturation strip's end colour.
        SetSaturationColour(GetHueColour());

        OnColourChanged();
    }

    private void OnSaturationSliderChanged(float saturation)
    {
        OnColourChanged();
    }

    private void OnValueSliderChanged(float value)
    {
        OnColourChanged();
    }

    private void OnColourChanged()
    {
        if (dyeShop)
        {
            // Each slider move sends the full HSV colour to the shop at once, so the preview
            // follows the sliders before any purchase.
            dyeShop.SetCurrentClothingColor(GetHSVColour());
        }
    }

    private void OnBuyButtonClicked()
    {
        if (dyeShop)
        {
            dyeShop.Buy(playerController);
        }
    }

    private void OnCancelButtonClicked()
    {
        if (dyeShop)
        {
            dyeShop.CancelDyeShop(playerController);
        }
    }

    public Color GetHueColour()
    {
        if (hueSlider != null)
        {
            // Fully saturated, full-value colour for the current hue, used as the saturation
            // strip's end colour; white if the hue slider is unassigned.
            return Color.HSVToRGB(hueSlider.value, 1.0f, 1.0f);
        }
        return Color.white;
    }

    public Color GetHSVColour()
    {
        if (hueSlider != null && saturationSlider != null && valueSlider != null)
        {
            // If any slider is missing, the result falls back to white rather than a partial
            // colour.
            return Color.HSVToRGB(hueSlider.value, saturationSlider.value, valueSlider.value);
        }

        return Color.white;
    }

    public void SetColour(Color color)
    {
        float h, s, v;
        // Pure red (1,0,0) gives h=0, s=1, v=1, and (1,0.5,0.5) gives h=0, s=0.5, v=1. Assigning a
        // slider value that differs from the current one raises its onValueChanged, so this also
        // redraws the saturation strip and sends the colour on to the shop.
        Color.RGBToHSV(color, out h, out s, out v);

        if (hueSlider)
        {
            hueSlider.value = h;
        }

        if (saturationSlider)
        {
            saturationSlider.value = s;
        }

        if (valueSlider)
        {
            valueSlider.value = v;
        }
    }
}
