/*
 * Plays FMOD UI sounds for a button: the hover sound on pointer enter and on selection, and the
 * submit sound on click and on submit. Each handler first stays silent when the nearest
 * CanvasGroup or this object's Button is not interactable. An empty or null event path plays
 * nothing. Sounds are one-shots with no position.
 */
using FMODUnity;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class UIButtonSound : MonoBehaviour, IPointerEnterHandler, ISelectHandler, ISubmitHandler, IPointerClickHandler
{
    [SerializeField]
    [EventRef]
    private string submitSound = "event:/UI/UI_ButtonClick";

    [SerializeField]
    [EventRef]
    private string hoverSelectedSound = "event:/UI/UI_ButtonHover";

    private CanvasGroup canvasGroup;
    private Button button;

    private void Awake()
    {
        button = GetComponent<Button>();
        // Finds the nearest CanvasGroup on this object or above it. Either reference may be
        // missing, and the handlers then skip that check.
        canvasGroup = GetComponentInParent<CanvasGroup>();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (canvasGroup && !canvasGroup.interactable)
        {
            return;
        }

        if (button && !button.interactable)
        {
            return;
        }

        PlayHover();
    }

    public void OnSelect(BaseEventData eventData)
    {
        if (canvasGroup && !canvasGroup.interactable)
        {
            return;
        }

        if (button && !button.interactable)
        {
            return;
        }

        PlayHover();
    }

    public void OnSubmit(BaseEventData eventData)
    {
        if (canvasGroup && !canvasGroup.interactable)
        {
            return;
        }

        if (button && !button.interactable)
        {
            return;
        }

        PlaySubmit();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (canvasGroup && !canvasGroup.interactable)
        {
            return;
        }

        if (button && !button.interactable)
        {
            return;
        }

        PlaySubmit();
    }

    public void PlaySubmit()
    {
        // Leaving a path empty turns that sound off for this button.
        if (submitSound != null && submitSound.Length > 0)
        {
            RuntimeManager.PlayOneShot(submitSound);
        }
    }

    public void PlayHover()
    {
        if (hoverSelectedSound != null && hoverSelectedSound.Length > 0)
        {
            RuntimeManager.PlayOneShot(hoverSelectedSound);
        }
    }
}
