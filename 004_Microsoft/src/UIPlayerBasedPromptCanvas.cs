/*
 * A per-player prompt canvas that owns a basic prompt, a pet slot picker and several notification
 * elements assigned in the Inspector. Show and hide requests for the prompt and the pet picker are
 * forwarded only when that element is assigned; otherwise they do nothing. The notifications are
 * handed out through getters so callers can show them directly.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

public class UIPlayerBasedPromptCanvas : UIPlayerBasedCanvas
{
    [SerializeField]
    private UIPlayerBasedPromptBasicPrompt basicPrompt;

    [SerializeField]
    private UIPlayerBasedPromptPetSlotPicker petSlotPicker;

    [SerializeField]
    private UIPlayerBasedPromptUnlockNotification unlockNotification;

    [SerializeField]
    private UIPlayerBasedPromptFishCaughtNotification fishCaughtNotification;

    [SerializeField]
    private UIPlayerBasedPromptMissionInfoNotification missionStartedNotification;

    [SerializeField]
    private UIPlayerBasedPromptMissionInfoNotification missionCompletedNotification;

    [SerializeField]
    private UIPlayerBasedPromptJobNotification jobCompleteNotification;

    [SerializeField]
    private UIPlayerBasedPromptJobNotification jobFailedNotification;

    [SerializeField]
    private LocalizedString notEnoughMoneyTitle;

    [SerializeField]
    private LocalizedString notEnoughMoneyDescription;

    protected override void Awake()
    {
        base.Awake();

        // The unlock notification, basic prompt, pet picker and both job notifications are forced
        // hidden at startup; the fish-caught and mission notifications are not touched here.
        unlockNotification?.ForceHide();
        basicPrompt?.ForceHide();
        petSlotPicker?.ForceHide();
        jobCompleteNotification?.ForceHide();
        jobFailedNotification?.ForceHide();
    }

    public void ShowPrompt_NotEnoughMoney()
    {
        if (basicPrompt)
        {
            // The OK label comes from the General string table under the UI_Ok key, and the single
            // button is given a null callback.
            string okay = LocalizationSettings.StringDatabase.GetLocalizedString("General", "UI_Ok");
            basicPrompt.ShowPrompt(notEnoughMoneyTitle.GetLocalizedString(), notEnoughMoneyDescription.GetLocalizedString(), new PromptButtonAction(okay, null));
        }
    }

    /// <summary>
    /// Any number of button actions can be passed, including none, and they go unchanged to the
    /// basic prompt.
    /// </summary>
    public void ShowPrompt(string title, string description, params PromptButtonAction[] actions)
    {
        if (basicPrompt)
        {
            basicPrompt.ShowPrompt(title, description, actions);
        }
    }

    public void HidePrompt()
    {
        if (basicPrompt)
        {
            basicPrompt.HidePrompt();
        }
    }

    /// <summary>
    /// The cancel callback is optional and defaults to null.
    /// </summary>
    public void ShowPetPicker(string title, UIPlayerBasedPromptPetSlotPicker.OnSlotButtonClickedDelegate onSlotButtonClicked, UIPlayerBasedPromptPetSlotPicker.OnCancelButtonClickedDelegate onCancelButtonClicked = null)
    {
        if (petSlotPicker)
        {
            petSlotPicker.ShowPetSlotPicker(title, onSlotButtonClicked, onCancelButtonClicked);
        }
    }

    public void HidePetPicker()
    {
        if (petSlotPicker)
        {
            petSlotPicker.HidePetSlotPicker();
        }
    }

    public UIPlayerBasedPromptPetSlotPicker GetPetSlotPicker()
    {
        return petSlotPicker;
    }

    /// <summary>
    /// These getters return the Inspector references as they are, so each can be null when it is
    /// left unassigned.
    /// </summary>
    public UIPlayerBasedPromptUnlockNotification GetUnlockNotification()
    {
        return unlockNotification;
    }

    public UIPlayerBasedPromptFishCaughtNotification GetFishCaughtNotification()
    {
        return fishCaughtNotification;
    }

    public UIPlayerBasedPromptMissionInfoNotification GetMissionStartedNotfication()
    {
        return missionStartedNotification;
    }

    public UIPlayerBasedPromptMissionInfoNotification GetMissionCompletedNotfication()
    {
        return missionCompletedNotification;
    }

    public UIPlayerBasedPromptJobNotification GetJobCompleteNotification()
    {
        return jobCompleteNotification;
    }

    public UIPlayerBasedPromptJobNotification GetJobFailedNotification()
    {
        return jobFailedNotification;
    }
}
