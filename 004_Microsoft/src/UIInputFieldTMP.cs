/*
 * Selectable wrapper that forwards selection to a child TMP_InputField and, on submit, edits its
 * text through the on-screen keyboard of UIPromptsCanvas. While the keyboard is open, the
 * enclosing UICanvas is made non-interactable. OnKeyboardCompleted restores it, writes the text
 * back and starts a one-second window in which submits are ignored.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIInputFieldTMP : Selectable, ISubmitHandler
{
    private TMP_InputField inputField;
    private float time = 0.0f;
    /// <summary>
    /// Set while this field's keyboard is open, so OnDisable only hides a keyboard that this field
    /// opened.
    /// </summary>
    private bool bKeyboardActive;

    protected override void Awake()
    {
        base.Awake();

        inputField = GetComponentInChildren<TMP_InputField>();
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (UIPromptsCanvas.InstanceExists && bKeyboardActive)
        {
            UIPromptsCanvas.Instance.HideKeyboard();
        }
    }

    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);

        if (inputField)
        {
            inputField.OnSelect(eventData);
        }
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        base.OnDeselect(eventData);

        if (inputField)
        {
            inputField.OnDeselect(eventData);
        }
    }

    public void OnSubmit(BaseEventData eventData)
    {
        // time starts at 0, so submits in the first second of play are also ignored.
        if (Time.time - time >= 1.0f)
        {
            bKeyboardActive = true;
            UIPromptsCanvas.Instance.ShowKeyboard(OnKeyboardCompleted, inputField.characterLimit, inputField.text);
            var uiCanvas = UnityExtensions.GetComponentElseParent<UICanvas>(gameObject);
            if (uiCanvas)
            {
                uiCanvas.SetInteractable(false);
            }
        }
    }

    private void OnKeyboardCompleted(string text)
    {
        var uiCanvas = UnityExtensions.GetComponentElseParent<UICanvas>(gameObject);
        if (uiCanvas)
        {
            uiCanvas.SetInteractable(true);
        }
        time = Time.time;
        bKeyboardActive = false;

        if (inputField)
        {
            inputField.text = text;
        }
    }
}
