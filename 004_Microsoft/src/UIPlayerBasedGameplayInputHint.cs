using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One slot of the gameplay input hints: shows the glyph of the hint's action for this player's
/// controller next to the hint's text.
/// </summary>
public class UIPlayerBasedGameplayInputHint : UIPlayerBasedElement
{
    [SerializeField] private Image glyphImage;
    [SerializeField] private TextMeshProUGUI hintText;

    private InputHintData inputHintData;

    public void Set(InputHintData inputHintData)
    {
        this.inputHintData = inputHintData;

        if (hintText)
        {
            hintText.text = inputHintData != null ? inputHintData.hintText : string.Empty;
        }
        UpdateGlyph();
    }

    public override void Show()
    {
        base.Show();
        UpdateGlyph();
    }

    protected override void OnLastActiveControllerChanged(Rewired.ControllerType controllerType, Rewired.Controller controller)
    {
        base.OnLastActiveControllerChanged(controllerType, controller);
        UpdateGlyph();
    }

    private void UpdateGlyph()
    {
        if (glyphImage && inputHintData != null && !string.IsNullOrEmpty(inputHintData.actionName))
        {
            glyphImage.sprite = InputGlyphs.GetGlyph(GetRewiredPlayer(), inputHintData.actionName);
        }
    }
}
