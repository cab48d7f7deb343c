/*
 * Shows one input action's localized label and glyph for a given player, and reports clicks so a
 * caller can start a remap. Set stores the action, map category, axis range and player, then calls
 * Refresh, which picks the label and glyph by axis range. Awake ties the button's click to a
 * handler that passes the stored values to onButtonClicked, so Set should run before any click.
 * Assign onButtonClicked before calling Set, because Refresh uses it to decide whether to hide the
 * button.
 */
using Rewired;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

public class UIRemapButton : UIElement
{
    /// <summary>
    /// Receives this button plus the values last passed to Set. When it is null, a button without a
    /// glyph hides itself in Refresh.
    /// </summary>
    public System.Action<UIRemapButton, InputAction, InputMapCategory, AxisRange> onButtonClicked;

    [SerializeField]
    private Button button;

    [SerializeField]
    private Image glythImage;

    [SerializeField]
    private TMPro.TextMeshProUGUI labelText;

    [SerializeField]
    private GameObject unassignedGameObject;

    private InputAction action;
    private AxisRange axisRange;
    private InputMapCategory inputMapCategory;

    private Player player;

    protected override void Awake()
    {
        base.Awake();
        button.onClick.AddListener(OnButtonClicked);
    }

    public void Set(InputAction action, InputMapCategory inputMapCategory, AxisRange axisRange, Player player)
    {
        this.action = action;
        this.axisRange = axisRange;
        this.inputMapCategory = inputMapCategory;
        this.player = player;
        Refresh();
    }

    public void Refresh()
    {
        // Positive and Negative ranges look up the direction-specific descriptive name and add
        // ":P" or ":N" to the glyph key. Any other range uses the action's plain descriptive name
        // and name.
        switch (this.axisRange)
        {
            case AxisRange.Positive:

                if (labelText)
                {
                    string v = LocalizationSettings.StringDatabase.GetLocalizedString("Controls", action.positiveDescriptiveName);
                    labelText.text = v;
                }

                if (glythImage)
                {
                    glythImage.sprite = InputGlyphs.GetGlyph(this.player, this.action.name + ":" + "P");
                }

                break;
            case AxisRange.Negative:

                if (labelText)
                {
                    string v = LocalizationSettings.StringDatabase.GetLocalizedString("Controls", action.negativeDescriptiveName);
                    labelText.text = v;
                }

                if (glythImage)
                {
                    glythImage.sprite = InputGlyphs.GetGlyph(this.player, this.action.name + ":" + "N");
                }
                break;
            default:

                if (labelText)
                {
                    string str = LocalizationSettings.StringDatabase.GetLocalizedString("Controls", action.descriptiveName);
                    labelText.text = str;
                }

                if (glythImage)
                {
                    glythImage.sprite = InputGlyphs.GetGlyph(this.player, this.action.name);
                }

                break;
        }

        if (unassignedGameObject)
        {
            // Shows the unassigned marker exactly when no glyph sprite was found.
            unassignedGameObject.SetActive(!this.glythImage.sprite);
        }

        // Hide the remap button if it doesn't have a glyph.
        if (glythImage)
        {
            glythImage.enabled = glythImage.sprite;

            // A button with a click handler stays visible without a glyph, so an unbound action
            // can still be remapped.
            if (onButtonClicked == null && !glythImage.sprite)
            {
                this.gameObject.SetActive(false);
            }
        }
    }

    private void OnButtonClicked()
    {
        onButtonClicked?.Invoke(this, action, inputMapCategory, axisRange);
    }

    public Button GetButton()
    {
        return button;
    }
}
