/*
 * Shows one control hint: a text label and the glyph sprite for a named input action. It refreshes
 * the glyph on Show, when the last active controller changes and when SaveGameManager raises
 * onApplySettings. It subscribes in OnEnable and unsubscribes in OnDisable, so a disabled hint
 * ignores settings changes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIMissionControlsText : UIPlayerBasedElement
{
    [SerializeField] private TextMeshProUGUI inputText;
    [SerializeField] private Image inputImage;
    
    private string inputActionName = null;

    protected override void OnEnable()
    {
        base.OnEnable();
        SaveGameManager.onApplySettings += OnApplySettings;
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        SaveGameManager.onApplySettings -= OnApplySettings;
    }

    public void Show(string displayText,string inputActionName)
    {
        // Stored before Show and UpdateGlypth run so the glyph lookup uses the new action. It
        // stays null until the first call, and UpdateGlypth skips the lookup while it is null.
        this.inputActionName = inputActionName;
        
        Show();
        
        if (inputText)
        {
            inputText.text = displayText;
        }
        
        UpdateGlypth();
    }

    protected override void OnLastActiveControllerChanged(Rewired.Controller controller)
    {
        base.OnLastActiveControllerChanged(controller);
        UpdateGlypth();
    }


    private void UpdateGlypth()
    {
        if (inputImage && inputActionName != null)
        {
            inputImage.sprite = InputGlyphs.GetGlyph(GetRewiredPlayer(), inputActionName);
        }
    }

    private void OnApplySettings()
    {
        UpdateGlypth();
    }
}
