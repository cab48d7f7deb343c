/*
 * Notification prompt that shows a text message and fires "Show" and "Hide" triggers on its
 * required Animator. Showing activates the element at once through ForceShow, while hiding only
 * fires the Hide trigger.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// Notification prompt UI
/// </summary>
[RequireComponent(typeof(Animator))]
public class UINotificationPrompt : UIElement
{
    [SerializeField]
    private TextMeshProUGUI text;

    private Animator animator;

    protected override void Awake()
    {
        base.Awake();

        animator = this.GetComponent<Animator>();
    }

    public void ShowPrompt(string text)
    {
        // While a prompt is already showing, a new call is ignored and its text is not applied.
        if (IsShowing())
        {
            return;
        }

        SetText(text);

        Show();
    }

    public override void Show(
)
    {
        if (IsShowing())
        {
            return;
        }

        ForceShow();
        if(animator)
        {
            animator.SetTrigger("Show");
        }
    }

    public override void Hide()
    {
        if (!IsShowing())
        {
            return;
        }

        // The element is not deactivated here; this only sets the Hide trigger on the animator.
        if (animator)
        {
            animator.SetTrigger("Hide");
        }
    }

    private void SetText(string value)
    {
        if(text)
        {
            text.text = value;
        }
    }

    private bool IsAnimating()
    {
        if(animator)
        {
            return animator.GetCurrentAnimatorStateInfo(0).length > animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
        }
        return false;
    }
}
