/*
 * On-screen keyboard that builds a string from button presses and hands it to a one-shot callback
 * when confirmed. Awake wires each character key to append its own label text, and wires enter,
 * space, shift and backspace to their handlers. ShowKeyboard stores the limit and callback; Show
 * then resets case and text and pauses input, and any default text is appended after that.
 * ConfirmKeyboardInput passes GetText to the callback, drops the callback and hides, and Hide
 * resumes input. Keys append whatever their label currently reads, so shift works by rewriting the
 * labels.
 */
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class UIKeyboardPrompt : UICanvas
{
	/// <summary>
	/// Receives the final text once, from ConfirmKeyboardInput.
	/// </summary>
	public delegate void OnKeyboardCompleted(string text);

    [SerializeField] private Button[] keyboardButtons;
    [SerializeField] private Button enterButton;
    [SerializeField] private Button spaceButton;
    [SerializeField] private Button shiftButton;
    [SerializeField] private Button backSpaceButton;
    [SerializeField] private Text displayText;

    private string text;
    private bool bUppercase = false;
    private OnKeyboardCompleted onKeyboardCompleted = null;

    /// <summary>
    /// Append refuses new text once the current length reaches this; it is set again on each
    /// ShowKeyboard call.
    /// </summary>
    private int characterLimit;

    protected override void Awake()
    {
        base.Awake();

        if (keyboardButtons != null)
        {
            foreach (Button button in keyboardButtons)
            {
                if (button)
                {
                    TextMeshProUGUI textMeshPro = button.GetComponentInChildren<TextMeshProUGUI>();
                    // The label is read when the key is clicked, not captured as a string here, so
                    // after SetUppercase rewrites it the key appends the new case.
                    button.onClick.AddListener(delegate
                    {
                        if (textMeshPro)
                        {
                            Append(textMeshPro.text);
                        }
                    });
                }
            }
        }

        if (enterButton != null)
        {
            enterButton.onClick.AddListener(OnEnterButtonClicked);
        }

        if (spaceButton != null)
        {
            spaceButton.onClick.AddListener(OnSpaceButtonClicked);
        }

        if (shiftButton != null)
        {
            shiftButton.onClick.AddListener(OnShiftButtonClicked);
        }

        if (backSpaceButton != null)
        {
            backSpaceButton.onClick.AddListener(OnBackSpaceButtonClicked);
        }
    }

    public void ShowKeyboard(OnKeyboardCompleted onKeyboardCompleted, int characterLimit = int.MaxValue, string defaultText = null)
    {
        // A second request while the keyboard is open is ignored, keeping the first caller's
        // callback and limit.
        if (IsShowing())
        {
            return;
        }

        this.characterLimit = characterLimit;

        this.onKeyboardCompleted = onKeyboardCompleted;
        Show();

        // Appended after Show because Show clears the text; the limit is checked against the
        // length before appending, so on empty text the whole default string is added.
        if (defaultText != null)
            Append(defaultText);
    }

    public void HideKeyboard()
    {
        Hide();
    }

    public override void Show()
	{
		base.Show();

        SetUppercase(false);
        ClearText();
        UpdateTextDisplay();

        PauseInput();
    }

    public override void Hide()
	{
		base.Hide();

        ResumeInput();
    }

    private void OnBackSpaceButtonClicked()
    {
        Backspace();
    }

    private void OnShiftButtonClicked()
    {
        SetUppercase(!bUppercase);
    }

    private void OnSpaceButtonClicked()
    {
        Append(" ");
    }

    private void OnEnterButtonClicked()
    {
        ConfirmKeyboardInput();
    }

    public void ConfirmKeyboardInput()
    {
        if (onKeyboardCompleted != null)
        {
            // Invoked before Hide, so the keyboard still counts as showing inside the callback; it
            // is cleared so a repeated confirm cannot fire it twice.
            onKeyboardCompleted.Invoke(GetText());
            onKeyboardCompleted = null;
        }

        Hide();
    }

    private void UpdateTextDisplay()
    {
        if (text == null)
        {
            text = "";
        }

        if (displayText)
        {
            displayText.text = text;
        }
    }

    private void Append(string text, bool bUpdateDisplay = true)
    {
        if (this.text == null)
        {
            ClearText();
        }

        // The length is checked before appending: with a limit of 3 and text "ab", pressing "c"
        // gives "abc", after which every key is ignored until a backspace.
        if (this.text.Length < characterLimit)
        {
            this.text += text;
            if (bUpdateDisplay)
            {
                UpdateTextDisplay();
            }
        }
    }

    private void Backspace(bool bUpdateDisplay = true)
    {
        if (text == null)
        {
            return;
        }

        // On empty text nothing is removed, but the display is still refreshed.
        if (text.Length > 0)
        {
            text = text.Substring(0, text.Length - 1);

        }

        if (bUpdateDisplay)
        {
            UpdateTextDisplay();
        }
    }

    private void ClearText()
    {
        text = "";
    }

    public void SetUppercase(bool bUppercase)
    {
        this.bUppercase = bUppercase;

        if (keyboardButtons != null)
        {
            foreach (Button button in keyboardButtons)
            {
                if (button)
                {
                    TextMeshProUGUI textMeshPro = button.GetComponentInChildren<TextMeshProUGUI>();
                    if (textMeshPro)
                    {
                        // Case is applied to each key label in place rather than stored per key.
                        if (bUppercase)
                            textMeshPro.text = textMeshPro.text.ToUpper();
                        else
                            textMeshPro.text = textMeshPro.text.ToLower();
                    }
                }
            }
        }
    }

    public string GetText()
    {
        return text;
    }
}
