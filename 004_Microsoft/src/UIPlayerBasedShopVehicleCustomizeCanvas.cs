/// <summary>
/// Drives an HSV colour picker for a vehicle in a shop and passes the picked colour, the purchase
/// and the cancel to a VehicleCustomizeShopDisplay. Awake builds gradient textures behind the
/// sliders and wires the slider and button listeners. Show(display) stores the display, loads its
/// colour into the sliders and writes the price. From then on, every slider change converts the
/// three slider values to RGB and pushes the result to the display. Hide(display) drops the stored
/// display so later slider moves go nowhere. The overridden Show and Hide toggle the money counter,
/// the minimap and the input hints.
/// </summary>
public class UIPlayerBasedShopVehicleCustomizeCanvas : UIPlayerBasedCanvas
{
    [UnityEngine.Header("Sliders")]
    [UnityEngine.SerializeField]
    private UnityEngine.UI.Slider hueSlider;

    [UnityEngine.SerializeField]
    private UnityEngine.UI.Slider saturationSlider;

    [UnityEngine.SerializeField]
    private UnityEngine.UI.Slider valueSlider;

    [UnityEngine.SerializeField]
    private UnityEngine.UI.RawImage hueSliderBackground;

    [UnityEngine.SerializeField]
    private UnityEngine.UI.RawImage saturationSliderBackground;

    [UnityEngine.SerializeField]
    private UnityEngine.UI.RawImage valueSliderBackground;

    [UnityEngine.Header("Buttons")]
    [UnityEngine.SerializeField]
    private UnityEngine.UI.Button buyButton;

    [UnityEngine.SerializeField]
    private UnityEngine.UI.Button cancelButton;

    [UnityEngine.Header("Utils")]
    [UnityEngine.SerializeField]
    private TMPro.TextMeshProUGUI priceText;

    [UnityEngine.SerializeField]
    private UnityEngine.Localization.LocalizedString freeLocalizedString;

    private UnityEngine.Texture2D saturationTexture;

    private VehicleCustomizeShopDisplay customizeDisplay;

    protected override void Awake()
    {
        base.Awake();
        if (hueSliderBackground)
        {
            hueSliderBackground.texture = CreateHueTexture();
        }

        if (valueSliderBackground)
        {
            valueSliderBackground.texture = CreateValueTexture();
        }

        // Fills the saturation background before any listener is attached, using whatever value
        // the hue slider starts at. Without a hue slider, it becomes a white-to-white strip.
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

        if (buyButton)
        {
            buyButton.onClick.AddListener(Buy);
        }

        if (cancelButton)
        {
            cancelButton.onClick.AddListener(Cancel);
        }
    }

    private void OnValueSliderChanged(float value)
    {
        OnColourChanged();
    }

    private void OnSaturationSliderChanged(float saturation)
    {
        OnColourChanged();
    }

    private void OnHueSliderChanged(float hue)
    {
        // Only a hue change moves the far end of the saturation gradient, so saturation and value
        // changes skip the texture rewrite.
        SetSaturationColour(GetHueColour());
        OnColourChanged();
    }

    private void OnColourChanged()
    {
        if (customizeDisplay)
        {
            customizeDisplay.SetColour(GetHSVColour());
        }
    }

    public void Show(VehicleCustomizeShopDisplay customizeDisplay)
    {
        // A null or destroyed display returns before anything changes, so the previously stored
        // display stays in place.
        if (!customizeDisplay)
        {
            return;
        }

        this.customizeDisplay = customizeDisplay;
        SetCursorVisible(bVisible: true);
        SetGameplayInputEnabled(bEnabled: false);
        // The display is stored before this call because each slider assignment that changes a
        // value fires its onValueChanged listener, which sends the recomputed colour straight back
        // to the display. Setting hue, then saturation, then value can send up to three colours;
        // only the last one matches all three sliders.
        SetColour(customizeDisplay.GetColour());
        if (priceText)
        {
            // A cost of zero or below shows the localized free text; a cost of 250 shows as
            // "$250".
            if (customizeDisplay.GetCost() <= 0)
            {
                priceText.text = freeLocalizedString.GetLocalizedString();
            }
            else
            {
                priceText.text = "$" + customizeDisplay.GetCost();
            }
        }

        Show();
    }

    public void Hide(VehicleCustomizeShopDisplay customizeDisplay)
    {
        this.customizeDisplay = null;
        SetCursorVisible(bVisible: false);
        SetGameplayInputEnabled(bEnabled: true);
        Hide();
    }

    public override void Show()
    {
        base.Show();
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
            playerController.SetMinimapVisible(bVisible: false);
            PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();
            if (playerControllerInputHint)
            {
                playerControllerInputHint.HideInputHints(this);
            }
        }
    }

    public override void Hide()
    {
        base.Hide();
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
            playerController.SetMinimapVisible(bVisible: true);
            PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();
            if (playerControllerInputHint)
            {
                playerControllerInputHint.ShowInputHints(this);
            }
        }
    }

    private void Cancel()
    {
        if (customizeDisplay)
        {
            customizeDisplay.Cancel(GetPlayerController());
        }
    }

    private void Buy()
    {
        if (customizeDisplay)
        {
            customizeDisplay.Buy(GetPlayerController());
        }
    }

    private UnityEngine.Texture2D CreateHueTexture()
    {
        // The seven stops sit at hue 0, 1/6, 2/6 and so on up to 1, running from red back to red,
        // so a slider value v lines up with HSVToRGB(v,1,1) across the strip. For example, the
        // middle pixel (index 3) is cyan, matching hue 0.5.
        UnityEngine.Color[] colors = new UnityEngine.Color[7]
        {
            new UnityEngine.Color(1f, 0f, 0f),
            new UnityEngine.Color(1f, 1f, 0f),
            new UnityEngine.Color(0f, 1f, 0f),
            new UnityEngine.Color(0f, 1f, 1f),
            new UnityEngine.Color(0f, 0f, 1f),
            new UnityEngine.Color(1f, 0f, 1f),
            new UnityEngine.Color(1f, 0f, 0f)
        };
        UnityEngine.Texture2D texture = new UnityEngine.Texture2D(colors.Length, 1)
        {
            name = "HueTexture"
        };
        texture.SetPixels(colors);
        // Clamp stops the sampler from wrapping, so the left edge does not blend toward the right
        // edge's colour.
        texture.wrapMode = UnityEngine.TextureWrapMode.Clamp;
        texture.Apply();
        return texture;
    }

    private UnityEngine.Texture2D CreateValueTexture()
    {
        // The strip runs from black at value 0 to white at value 1, the brightness range the value
        // slider covers.
        UnityEngine.Color[] colors = new UnityEngine.Color[2]
        {
            UnityEngine.Color.black,
            UnityEngine.Color.white
        };
        UnityEngine.Texture2D texture = new UnityEngine.Texture2D(colors.Length, 1)
        {
            name = "ValueTexture"
        };
        texture.SetPixels(colors);
        texture.wrapMode = UnityEngine.TextureWrapMode.Clamp;
        texture.Apply();
        return texture;
    }

    private void SetSaturationColour(UnityEngine.Color hueColor)
    {
        // The texture is created once and then rewritten on every hue change, rather than
        // allocating a new one each time.
        if (saturationTexture == null)
        {
            saturationTexture = new UnityEngine.Texture2D(2, 1);
            saturationTexture.name = "SaturationTexture";
        }

        // The left pixel is saturation 0 (white) and the right pixel is the fully saturated hue.
        // Value is not applied, so the strip stays bright even when the value slider is low.
        UnityEngine.Color[] colors = new UnityEngine.Color[2] { UnityEngine.Color.white, hueColor };
        if (saturationTexture)
        {
            saturationTexture.SetPixels(colors);
            saturationTexture.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            saturationTexture.Apply();
        }

        if (saturationSliderBackground)
        {
            saturationSliderBackground.texture = saturationTexture;
        }
    }

    public UnityEngine.Color GetHueColour()
    {
        // Returns the hue at full saturation and value; for example, slider 0 gives red and 1/3
        // gives green.
        if (hueSlider != null)
        {
            return UnityEngine.Color.HSVToRGB(hueSlider.value, 1f, 1f);
        }

        return UnityEngine.Color.white;
    }

    public UnityEngine.Color GetHSVColour()
    {
        if (hueSlider != null && saturationSlider != null && valueSlider != null)
        {
            // The slider values are passed straight in as HSV components in 0 to 1. If any slider
            // is missing, the method returns white instead of a partial colour.
            return UnityEngine.Color.HSVToRGB(hueSlider.value, saturationSlider.value, valueSlider.value);
        }

        return UnityEngine.Color.white;
    }

    public void SetColour(UnityEngine.Color color)
    {
        // RGBToHSV returns each component in 0 to 1. Pure red gives H 0, S 1, V 1. A grey gives S
        // 0 and H 0, so loading a grey snaps the hue slider to red.
        UnityEngine.Color.RGBToHSV(color, out var H, out var S, out var V);
        if (hueSlider)
        {
            hueSlider.value = H;
        }

        if (saturationSlider)
        {
            saturationSlider.value = S;
        }

        if (valueSlider)
        {
            valueSlider.value = V;
        }
    }
}
