/*
 * Types out a mission dialog line with a typewriter effect. ShowMissionDialog resolves the
 * localized text, resets typing state, starts the line's FMOD sound and shows the panel. Update
 * then reveals characters at TypingSpeed, playing a writing sound for each. The first UISubmit
 * press skips to the full text, and the next press sets the flag that callers poll through
 * HasNextRequested. Showing disables gameplay input and hiding restores it, and input glyphs are
 * re-rendered when the player's last active controller changes.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;
using Rewired;
using FMODUnity;
using FMOD.Studio;

public class UIPlayerBasedMissionDialog : UIPlayerBasedElement
{
    private const string PromptAction = "UISubmit";
    public const float InitialDelay = 0.1f;
    public const float TypingSpeed = 0.03f;

    [SerializeField] private TextMeshProUGUI dialogText;
    [SerializeField] private TextMeshProUGUI promptText;
    [SerializeField] private Image wobblySpriteImage;
    [SerializeField] private LocalizedString pressToContinueText;
    [SerializeField] [EventRef] private string dialogueAppears = "event:/UI/UI_DialogueBox_Appears";
    [SerializeField] [EventRef] private string dialogueTextWriting = "event:/UI/UI_DialogueBox_TextWriting";

    /// <summary>
    /// Replaced only when the data carries non-empty localized text. Otherwise the previous line's
    /// text stays and is shown again.
    /// </summary>
    private string text;

    /// <summary>
    /// The action id is looked up once in Awake and compared against every frame in Update.
    /// </summary>
    private int promptActionid;
    private bool bNextRequested = false;
    private bool bFinishedTyping = false;
    private float typeTime = 0;
    private bool bShowPromptText;

    /// <summary>
    /// time gates input for InitialDelay after a show, and typeTime paces the reveal.
    /// showingCharactersCount is kept separately so UpdateText can restore the visible count after
    /// re-layout.
    /// </summary>
    private float time = 0f;
    private int showingCharactersCount = 0;

    private EventInstance soundInstance;

    private bool bInputDisabled = false;

    protected override void Awake()
    {
        base.Awake();

        promptActionid = ReInput.mapping.GetActionId(PromptAction);
    }

    private void OnDestroy()
    {
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            soundInstance.release();
        }
    }

    public void ShowMissionDialog(MissionDialogData data, bool bShowPromptText = true)
    {
        if (data.textLocalized != null && !data.textLocalized.IsEmpty)
        {
            text = data.textLocalized.GetLocalizedString();
        }
        bNextRequested = false;
        bFinishedTyping = false;
        this.bShowPromptText = bShowPromptText;
        showingCharactersCount = 0;

        // The previous line's sound fades out and is released before the next starts. Its handle
        // is cleared, so isValid is false when the new line has no sound.
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            soundInstance.release();
            soundInstance.clearHandle();
        }

        if (!string.IsNullOrEmpty(data.sound))
        {
            soundInstance = RuntimeManager.CreateInstance(data.sound);
            soundInstance.start();
        }

        typeTime = Time.time;

        if (wobblySpriteImage)
        {
            if (data.wobblySprite)
            {
                wobblySpriteImage.sprite = data.wobblySprite;
                wobblySpriteImage.enabled = true;
            }
            else
            {
                wobblySpriteImage.enabled = false;
            }
        }

        // Update ignores input and typing until InitialDelay seconds after this moment.
        time = Time.time;

        // With no text, nothing is shown, but the typing state above has still been reset.
        if (!string.IsNullOrEmpty(text))
        {
            Show();
            UpdateText();
        }
    }

    public void HideMissionDialog(float delay = 0f)
    {
        if (delay == 0f)
        {
            Hide();
        }
        else
        {
            Hide(delay);
        }
    }

    /// <summary>
    /// The guard makes repeated Show calls disable gameplay input only once, so a single Hide
    /// restores it.
    /// </summary>
    public override void Show()
    {
        base.Show();

        if (!string.IsNullOrEmpty(dialogueAppears))
        {
            RuntimeManager.PlayOneShot(dialogueAppears);
        }

        if (!bInputDisabled)
        {
            bInputDisabled = true;
            SetGameplayInputEnabled(false);
        }
    }

    public override void Hide()
    {
        base.Hide();

        if (bInputDisabled)
        {
            bInputDisabled = false;
            SetGameplayInputEnabled(true);
        }

        // Hiding also fades out and releases the line's sound.
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            soundInstance.release();
            soundInstance.clearHandle();
        }
    }

    protected override void OnLastActiveControllerChanged(Controller controller)
    {
        base.OnLastActiveControllerChanged(controller);

        UpdateText();
    }

    /// <summary>
    /// maxVisibleCharacters is lifted so auto-sizing measures the whole text. The fitted font size
    /// is then frozen so revealing characters never resizes the text, and the visible count is
    /// restored afterwards. Literal backslash-n sequences become real line breaks after glyph
    /// replacement.
    /// </summary>
    private void UpdateText()
    {
        if (dialogText && text != null)
        {
            dialogText.maxVisibleCharacters = int.MaxValue;

            TMP_SpriteAsset spriteAsset = null;
            string replacedText = InputGlyphs.ReplaceActionTextWithGlypths(text, GetRewiredPlayer(), out spriteAsset);
            replacedText = replacedText.Replace("\\n", "\n");

            if (spriteAsset)
            {
                dialogText.spriteAsset = spriteAsset;
            }

            dialogText.enableAutoSizing = true;
            dialogText.text = replacedText;
            dialogText.ForceMeshUpdate();
            float fontSize = dialogText.fontSize;
            dialogText.enableAutoSizing = false;
            dialogText.fontSize = fontSize;

            dialogText.maxVisibleCharacters = showingCharactersCount;
        }

        if (promptText)
        {
            TMP_SpriteAsset spriteAsset = null;
            string replacedText = InputGlyphs.ReplaceActionTextWithGlypths(pressToContinueText.GetLocalizedString(), GetRewiredPlayer(), out spriteAsset);

            if (spriteAsset)
            {
                promptText.spriteAsset = spriteAsset;
            }

            promptText.text = replacedText;
            // The prompt label is rebuilt each time but is visible only while bShowPromptText is
            // true.
            promptText.enabled = bShowPromptText;
        }
    }

    private void Update()
    {
        // For the first 0.1 s after a show, both input and typing are suspended.
        if (Time.time - time <= InitialDelay) return;

        Player player = GetRewiredPlayer();
        if (player != null)
        {
            if (player.GetButtonDown(promptActionid))
            {
                // Second stage: the line is complete, so the press requests the next line and
                // hides the prompt once.
                if (bFinishedTyping)
                {
                    bNextRequested = true;
                    if (bShowPromptText)
                    {
                        bShowPromptText = false;
                        UpdateText();
                    }
                }
                else
                {
                    // First stage: the press skips the typing by revealing every character laid
                    // out by the last mesh update.
                    bFinishedTyping = true;
                    if (dialogText && text != null)
                    {
                        dialogText.maxVisibleCharacters = dialogText.textInfo.characterCount;
                        showingCharactersCount = dialogText.maxVisibleCharacters;
                    }
                }
            }
        }

        if (!bFinishedTyping && text != null && dialogText)
        {
            // The reveal advances at most one character per frame, so frame time can slow it. For
            // example, a 60-character line at 0.03 s per character takes at least 1.8 s.
            if (dialogText.maxVisibleCharacters != dialogText.textInfo.characterCount)
            {
                if (Time.time - typeTime >= TypingSpeed)
                {
                    typeTime = Time.time;
                    showingCharactersCount++;
                    dialogText.maxVisibleCharacters = showingCharactersCount;

                    // Play an fmod event
                    RuntimeManager.PlayOneShot(dialogueTextWriting);
                }
            }
            else
            {
                // Typing ends once every character is visible, which lets the next press request
                // the next line.
                bFinishedTyping = true;
            }
        }
    }

    /// <summary>
    /// Stays true until the next ShowMissionDialog resets it.
    /// </summary>
    public bool HasNextRequested()
    {
        return bNextRequested;
    }
}
