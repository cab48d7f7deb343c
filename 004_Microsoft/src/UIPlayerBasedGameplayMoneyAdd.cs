/*
 * Plays a money change popup showing a signed amount with an add or remove sound, driven by an
 * Animator tPlay trigger. Show stores a completion callback that OnFinishedAnimation invokes
 * before the element is force-hidden.
 */
using System;
using FMODUnity;
using UnityEngine;

[RequireComponent(typeof(Animator))]
public class UIPlayerBasedGameplayMoneyAdd : UIPlayerBasedElement
{
    [SerializeField]
    private TMPro.TextMeshProUGUI moneyAddText;

    [SerializeField]
    [EventRef]
    private string addMoneySound = "event:/UI/UI_Add_Money_2";

    [SerializeField]
    [EventRef]
    private string removeMoneySound = "event:/UI/UI_Remove_Money";

    private Animator animator;

    /// <summary>
    /// Only the latest callback is kept; a second Show before the animation finishes replaces the
    /// first callback.
    /// </summary>
    private Action onFinished;

    protected override void Awake()
    {
        base.Awake();
        animator = GetComponent<Animator>();
        if(animator)
        { 
            animator.keepAnimatorStateOnDisable = true;
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (animator)
        {
            // The trigger is also set on disable; because keepAnimatorStateOnDisable is set in
            // Awake, the animator keeps its state across deactivation.
            animator.SetTrigger("tPlay");
        }
    }

    public void Show(int amount, Action onFinished)
    {
        this.onFinished = onFinished;
        // Zero counts as a gain: it plays the add sound and shows "+0".
        if(amount >= 0)
        {
            if(!string.IsNullOrEmpty(addMoneySound))
            {
                RuntimeManager.PlayOneShot(addMoneySound);
            }
        }
        else
        {
            if (!string.IsNullOrEmpty(removeMoneySound))
            {
                RuntimeManager.PlayOneShot(removeMoneySound);
            }
        }

        if (moneyAddText)
        {
            if(amount >= 0)
            { 
                // A positive amount gets an explicit plus sign, so 25 shows "+25". A negative
                // amount already carries its minus sign, so -25 shows "-25".
                moneyAddText.text = "+" + amount;
            }
            else
            {
                moneyAddText.text = amount + "";
            }
        }

        Show();
    }

    public override void Show()
    {
        base.Show();

        if (animator)
        {
            animator.SetTrigger("tPlay");
        }
    }

    public void OnFinishedAnimation()
    {
        // The callback runs before ForceHide, while the popup is still in its shown state.
        onFinished?.Invoke();
        ForceHide();
    }
}
