/*
 * Shows an interact prompt: an optional button glyph for a Rewired action plus text that can have
 * action names replaced by glyph sprites. Callers register a handle on show and the prompt hides
 * only when no handles remain. Glyphs are refreshed when the player's last active controller
 * changes.
 */
using Rewired;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedGameplayInteractNotification : UIPlayerBasedElement
{
    [SerializeField]
    private Image buttonIconImage;
    [SerializeField]
    private TextMeshProUGUI text;
    [SerializeField]
    private RectTransform layoutRect;

    /// <summary>
    /// Set of callers keeping the prompt visible; a handle is added at most once.
    /// </summary>
    private List<object> showHandles = new List<object>();

    private string actionid;
    private string textString;
    private bool bTextGlypth;

    public void Show(object handle, string actionid, string textString, bool bTextGlypth)
    {
        if(!showHandles.Contains(handle))
        {
            showHandles.Add(handle);
        }

        // The most recent caller's text and action replace any earlier caller's, even if their
        // handles are still held.
        this.bTextGlypth = bTextGlypth;
        this.textString = textString;

        if (!IsShowing())
        {
            gameObject.SetActive(true);
        }

        this.actionid = actionid;

        if(buttonIconImage)
        {
            // A null action id hides the button icon, leaving only the text.
            buttonIconImage.gameObject.SetActive(actionid != null);
        }

        UpdateGlyph();
    }

    public void Hide(object handle)
    {
        showHandles.Remove(handle);

        // Removing a handle that was never added still hides the prompt if no handles are left.
        if(showHandles.Count <= 0)
        {
            Hide();
        }
    }

    protected override void OnLastActiveControllerChanged(ControllerType controllerType, Controller controller)
    {
        base.OnLastActiveControllerChanged(controllerType, controller);
        UpdateGlyph();
    }

    private void UpdateGlyph()
    {
        Sprite glypth = InputGlyphs.GetGlyph(GetPlayerBasedUI().GetRewiredPlayer(), actionid);
        // If no glyph is found, the icon keeps its previous sprite.
        if(glypth && buttonIconImage)
        {
            buttonIconImage.sprite = glypth;
        }
        
        if(text)
        {
            if(bTextGlypth)
            {
                TMP_SpriteAsset textGlypth = null;
                // The text's sprite asset is swapped only when the replacement returns one.
                string s = InputGlyphs.ReplaceActionTextWithGlypths(textString, GetRewiredPlayer(), out textGlypth);
                if(textGlypth)
                {
                    text.spriteAsset = textGlypth;
                }
                text.text = s;
            }
            else
            { 
                text.text = textString; 
            }
        }

        // Text and icon changes alter the size, so the layout is rebuilt in the same frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(layoutRect);
    }
}
