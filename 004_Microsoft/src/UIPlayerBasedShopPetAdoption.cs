/*
 * Drives a pet-adoption screen that shows a rendered pet with its price and description, lets the
 * player name it and tint it with hue, saturation and value sliders, and buys it into a slot the
 * player picks. Show(PetShopDisplay) stores the display before the base Show so the panel can be
 * filled from it. Slider changes go straight to the display as the pet's colour. Buying passes an
 * affordability check, a bad-word check on the name and a slot picker whose callback makes the
 * purchase; Hide releases the money display, minimap lock, cursor and input state that Show takes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

public class UIPlayerBasedShopPetAdoption : UIPlayerBasedElement
{
    [Header("Basic")]
    [SerializeField] private RawImage pet3DImage = null;
    [SerializeField] private TMP_InputField petNameField = null;
    [SerializeField] private TextMeshProUGUI priceText = null;
    [SerializeField] private Button buyButton = null;
    [SerializeField] private Button cancelButton = null;
    [SerializeField] private TextMeshProUGUI petDescription = null;

    [Header("Sliders")]
    [SerializeField] private Slider hueSlider = null;
    [SerializeField] private Slider saturationSlider = null;
    [SerializeField] private Slider valueSlider = null;
    [SerializeField] private RawImage hueSliderBackground = null;
    [SerializeField] private RawImage saturationSliderBackground = null;
    [SerializeField] private RawImage valueSliderBackground = null;

    private Texture2D saturationTexture = null;
    /// <summary>
    /// Set by Show(PetShopDisplay) and read by the handlers, each of which skips its shop work
    /// while this is null.
    /// </summary>
    private PetShopDisplay shopDisplay = null;

    protected override void Awake()
    {
        base.Awake();

        if (petNameField)
        {
            // Names are capped at 15 characters as they are typed.
            petNameField.characterLimit = 15;
        }

        if(buyButton)
        {
            buyButton.onClick.AddListener(OnBuyButtonClicked);
        }

        if(cancelButton)
        {
            cancelButton.onClick.AddListener(OnCancelButtonClicked);
        }

        if (hueSliderBackground)
        {
            hueSliderBackground.texture = CreateHueTexture();
        }

        if (valueSliderBackground)
        {
            valueSliderBackground.texture = CreateValueTexture();
        }

        // The saturation strip starts from the hue slider's current value before any listener is
        // attached.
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

    public void Show(PetShopDisplay shopDisplay)
    {
        // Stored before Show() because that method reads shopDisplay to fill the panel.
        this.shopDisplay = shopDisplay;
        Show();
    }

    public void Hide(PetShopDisplay shopDisplay)
    {
        Hide();
    }

    public override void Show()
    {
        base.Show();

        if (shopDisplay)
        {
            if (pet3DImage)
            {
                pet3DImage.texture = shopDisplay.GetRenderTexture();
            }

            // SetColour writes the sliders, and their change listeners then send the colour back
            // to the display.
            SetColour(shopDisplay.GetPetColour());

            if (priceText)
            {
                // A cost of 0 shows the literal text "Free"; any other cost shows "$" plus the
                // number, so 120 gives "$120".
                if (shopDisplay.GetPetCost() == 0)
                {
                    priceText.text = "Free";
                }
                else
                {
                    priceText.text = "$" + shopDisplay.GetPetCost().ToString();
                }
            }

            if (petDescription)
            {
                petDescription.text = shopDisplay.GetPetDescription();
            }

            if(petNameField)
            {
                // The name field is reset to the pet's default name on each Show, discarding any
                // earlier edit.
                petNameField.text = shopDisplay.GetPetDefaultName();
            }
        }

        SetGameplayInputEnabled(false);
        SetCursorVisible(true);

        UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
        if(gameplayCanvas)
        {
            UIPlayerBasedGameplayGenericCanvas genericCanvas = gameplayCanvas.GetGenericCanvas();
            if(genericCanvas)
            {
                // The panel passes itself as the key for the money display and the minimap lock;
                // Hide passes the same object to release both.
                genericCanvas.ShowMoney(this);
            }
        }

        if(playerController)
        {
            playerController.SetMinimapVisible(false);
            playerController.LockMinimap(this);
        }
    }

    public override void Hide()
    {
        base.Hide();

        SetGameplayInputEnabled(true);
        SetCursorVisible(false);

        UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
        if (gameplayCanvas)
        {
            UIPlayerBasedGameplayGenericCanvas genericCanvas = gameplayCanvas.GetGenericCanvas();
            if (genericCanvas)
            {
                genericCanvas.HideMoney(this);
            }
        }

        if(playerController)
        {
            playerController.UnlockMinimap(this);
            playerController.SetMinimapVisible(true);
        }
    }

    private void OnBuyButtonClicked()
    {
        // All three are needed: the price check and the purchase use playerController and
        // shopDisplay, and the prompts come from playerBasedUI.
        if (playerController == null || shopDisplay == null || playerBasedUI == null)
        {
            return;
        }

        bool canAfford = shopDisplay.CanAfford(playerController);
        if (canAfford)
        {
            // A name containing filtered words is replaced with its masked form, a prompt explains
            // why, and the purchase stops here; pressing buy again with the cleaned name goes on
            // to the slot picker.
            if (Crosstales.BWF.BWFManager.Instance.Contains(petNameField.text, Crosstales.BWF.Model.Enum.ManagerMask.BadWord) == true)
            {
                petNameField.text = Crosstales.BWF.BWFManager.Instance.ReplaceAll(petNameField.text, Crosstales.BWF.Model.Enum.ManagerMask.BadWord);

                UIPlayerBasedPromptCanvas promptCanvas = playerBasedUI.GetUIPromptCanvas();
                if (promptCanvas)
                {
                    string title = LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Badword_Title");
                    string desc = LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Badword_Pet_Desc");
                    string okay = LocalizationSettings.StringDatabase.GetLocalizedString("General", "UI_Ok");

                    promptCanvas.ShowPrompt(title, desc, new PromptButtonAction[] { new PromptButtonAction(okay, null) });
                }

                return;
            }

            UIPlayerBasedPromptCanvas pickerCanvas = playerBasedUI.GetUIPromptCanvas();
            if (pickerCanvas)
            {
                // The purchase waits for the slot picker, which calls OnPurchaseSlotPickerPicked
                // with the chosen slot.
                pickerCanvas.ShowPetPicker(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_PetSlotPicker_PickASlotToKeepYourNewPet"), OnPurchaseSlotPickerPicked, null);
            }
        }
        else
        {
            // A player who cannot afford the pet gets the not-enough-money prompt, and the name is
            // not checked.
            playerBasedUI.GetUIPromptCanvas().ShowPrompt_NotEnoughMoney();
        }
    }

    private void OnPurchaseSlotPickerPicked(int slotIndex, UIPlayerBasedPromptPetSlotPicker ui)
    {
        if (shopDisplay)
        {
            PetData petData = new PetData();
            // Colour is taken from the sliders at the moment of picking, and the name from the
            // field as it stands after any bad-word replacement.
            petData.petColor = (SerializableColor)GetHSVColour();
            if (petNameField)
            {
                petData.petName = petNameField.text;
            }

            shopDisplay.PurchasePet(playerController, petData, slotIndex);
        }

        if (ui)
        {
            // The picker is hidden whether or not a display was present.
            ui.Hide();
        }
    }

    private void OnCancelButtonClicked()
    {
        if(shopDisplay)
        {
            shopDisplay.RequestStopShopping(playerController);
        }
    }

    private void OnHueSliderChanged(float hue)
    {
        // Hue redraws the saturation strip before the new colour is sent on.
        SetSaturationColour(GetHueColour());

        OnColourUpdated();
    }

    private void OnSaturationSliderChanged(float saturation)
    {
        OnColourUpdated();
    }

    private void OnValueSliderChanged(float value)
    {
        OnColourUpdated();
    }

    private void OnColourUpdated()
    {
        // Built from all three sliders, falling back to white if any slider is unassigned.
        Color colour = GetHSVColour();

        if (shopDisplay)
        {
            shopDisplay.SetPetColour(colour);
        }
    }

    private Texture2D CreateHueTexture()
    {
        Color[] colors = {
            new Color(1, 0, 0), // red
            new Color(1, 1, 0), // yellow
            new Color(0, 1, 0), // green
            new Color(0, 1, 1), // cyan
            new Color(0, 0, 1), // blue
            new Color(1, 0, 1), // magenta
            new Color(1, 0, 0)  // red
        };

        // Red at both ends because HSV hue 0 and hue 1 coincide, so the strip spans the slider's 0
        // to 1 range.
        Texture2D texture = new Texture2D(colors.Length, 1);
        texture.SetPixels(colors);
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.Apply();

        return texture;
    }

    private Texture2D CreateValueTexture()
    {
        Color[] colors = { Color.black, Color.white };

        // Black to white matches the value slider from 0 to 1.
        Texture2D texture = new Texture2D(colors.Length, 1);
        texture.SetPixels(colors);
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.Apply();

        return texture;
    }

    private void SetSaturationColour(Color hueColor)
    {
        // Created once on first use and refilled on each hue change: white for saturation 0, the
        // pure hue for saturation 1.
        if (saturationTexture == null)
        {
            saturationTexture = new Texture2D(2, 1);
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

    public Color GetHueColour()
    {
        if (hueSlider != null)
        {
            // Full saturation and value give the pure hue for the saturation strip's end colour;
            // white if no hue slider is assigned.
            return Color.HSVToRGB(hueSlider.value, 1.0f, 1.0f);
        }
        return Color.white;
    }

    public Color GetHSVColour()
    {
        if (hueSlider != null && saturationSlider != null && valueSlider != null)
        {
            return Color.HSVToRGB(hueSlider.value, saturationSlider.value, valueSlider.value);
        }

        return Color.white;
    }

    public void SetColour(Color color)
    {
        float h, s, v;
        // Grey (0.5,0.5,0.5) gives h=0, s=0, v=0.5. Each slider assignment that changes its value
        // fires the listeners, so the pet display receives the colour too.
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
