/*
 * Binds a label and a click action to a UI Button. InitalizeButton routes the button's clicks to
 * Click, writes the label into any child Text or TextMeshPro component, and starts a short lockout
 * during which clicks are ignored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class PromptButtonAction
{
    protected string text;
    protected Action onClicked;

    private bool bAllowedToClick = true;

    public PromptButtonAction(string text, Action onClicked)
    {
        this.text = text;
        this.onClicked = onClicked;
    }

    public virtual void InitalizeButton(GameObject gameObject, Button button)
    {
        if (!button)
        {
            return;
        }

        button.onClick.AddListener(Click);

        Text text = button.GetComponentInChildren<Text>();
        if (text)
        {
            text.text = this.text;
        }

        TMPro.TextMeshProUGUI tmpText = button.GetComponentInChildren<TMPro.TextMeshProUGUI>();
        if (tmpText)
        {
            tmpText.text = this.text;
        }

        // The coroutine runs on the button; for 0.3 seconds the button is not interactable and
        // Click does nothing.
        button.StartCoroutine(DisableButton(button));
    }

    public void Click()
    {
        if (bAllowedToClick)
        {
            if (onClicked != null)
            {
                onClicked();
            }
        }
    }

    IEnumerator<WaitForSeconds> DisableButton(Button button)
    {
        button.interactable = false;
        bAllowedToClick = false;

        yield return new WaitForSeconds(0.3f);

        bAllowedToClick = true;
        button.interactable = true;
    }
}
