/*
 * Shows a timed "you caught a fish" banner. Show(fish) first runs Show(), which starts the
 * animation, the sound and the timed hide, and then fills the icon, title and rarity colours from
 * the fish. Rarity colours come from a lookup on the rarity scriptable object. Hide only fires the
 * animator's Hide trigger.
 */
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

[RequireComponent(typeof(Animator))]
public class UIPlayerBasedPromptFishCaughtNotification : UIPlayerBasedElement
{
    [SerializeField]
    private Image iconImage;

    [SerializeField]
    private TextMeshProUGUI titleText;

    [SerializeField]
    private Image iconRareBackground;

    [SerializeField]
    private Image iconRareForground;

    [SerializeField]
    private FishRarityDataScriptableObject rarityDataScriptableObject;

    [SerializeField]
    private LocalizedString youCaughtLocalized;

    [SerializeField]
    [EventRef]
    private string showSound = "event:/UI/UI_Unlock";

    private Animator animator;

    private const float ShowTime = 3.0f;

    protected override void Awake()
    {
        base.Awake();

        animator = GetComponent<Animator>();
    }

    public void Show(FishCatchableScriptableObject fishCatchable)
    {
        Show();

        if (fishCatchable)
        {
            if (rarityDataScriptableObject)
            {
                // A rarity without data leaves the icon colours set for the previous fish.
                FishRarityData rarityData = rarityDataScriptableObject.GetFishRarityData(fishCatchable.GetRarity());
                if (rarityData != null)
                {
                    if (iconRareBackground)
                    {
                        iconRareBackground.color = rarityData.backgroundUIColor;
                    }

                    if (iconRareForground)
                    {
                        iconRareForground.color = rarityData.forgroundUIColor;
                    }
                }
            }

            if (titleText)
            {
                // The fish title is passed as an argument to the localized string, which places it
                // in the sentence.
                titleText.text = youCaughtLocalized.GetLocalizedString(fishCatchable.GetFishTitle());
            }

            if (iconImage)
            {
                iconImage.sprite = fishCatchable.GetIcon();
            }
        }
    }

    public override void Show()
    {
        base.Show();

        // Uses the Animator fetched in Awake, which the RequireComponent attribute keeps on the
        // object.
        animator.SetTrigger("Show");

        // An empty sound reference skips the audio.
        if (!string.IsNullOrEmpty(showSound))
        {
            RuntimeManager.PlayOneShot(showSound);
        }

        // ShowTime goes to the base class's Hide overload each time the banner is shown.
        Hide(ShowTime);
    }

    public override void Hide()
    {
        if (animator)
        {
            animator.SetTrigger("Hide");
        }
    }
}
