/*
 * Shows a timed unlock banner. Show(unlock) first runs Show(), which triggers the show animation,
 * plays the unlock sound and requests the timed hide, and then sets the image from the pair's key
 * and the text from its value. Hide only fires the animator's Hide trigger.
 */
using FMODUnity;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Animator))]
public class UIPlayerBasedPromptUnlockNotification : UIPlayerBasedElement
{
    [SerializeField]
    private Image unlockImage;

    [SerializeField]
    private TextMeshProUGUI unlockText;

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

    public void Show(KeyValuePair<Sprite, string> unlock)
    {
        Show();

        if (unlockImage)
        {
            unlockImage.sprite = unlock.Key;
        }

        if (unlockText)
        {
            unlockText.text = unlock.Value;
        }
    }

    public override void Show()
    {
        base.Show();

        // Relies on the Animator fetched in Awake, which RequireComponent keeps on the object.
        animator.SetTrigger("Show");
        RuntimeManager.PlayOneShot(showSound);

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
