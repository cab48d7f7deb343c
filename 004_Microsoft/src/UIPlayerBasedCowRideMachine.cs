/*
 * A per-player canvas that shows a number counter and a prompt image. The image grows in from zero
 * scale or shrinks back to zero. ShowGlyth and HideGlyth each stop any running scale coroutine
 * before they start a new one, so at most one animation drives the image at a time. The showing
 * flag is set at once, even when no animation starts because the object is inactive or the image
 * is already in that state.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UIPlayerBasedCowRideMachine : UIPlayerBasedCanvas
{
    [SerializeField] private Image glythImage = default;
    [SerializeField] private TextMeshProUGUI counterText = default;

    private Coroutine glythAnimationCoroutine;

    private bool bIsShowingGlyth;

    protected override void Awake()
    {
        base.Awake();

        if (glythImage)
        {
            // The image starts at zero scale and disabled, so the first ShowGlyth grows it from
            // nothing.
            glythImage.transform.localScale = Vector3.zero;
            glythImage.enabled = false;
        }
    }

    public void ShowGlyth(Sprite sprite)
    {
        if (glythImage)
        {
            glythImage.sprite = sprite;
        }

        // It only animates while the image is disabled and the GameObject is active in the
        // hierarchy, because Unity cannot start a coroutine on an inactive object.
        if (!glythImage.enabled && gameObject.activeInHierarchy)
        {
            if (glythAnimationCoroutine != null)
            {
                StopCoroutine(glythAnimationCoroutine);
            }

            glythAnimationCoroutine = StartCoroutine(GlythAnimation(Vector3.one, 80f, false));
        }

        bIsShowingGlyth = true;
    }

    public void HideGlyth()
    {
        if (glythImage.enabled && gameObject.activeInHierarchy)
        {
            if (glythAnimationCoroutine != null)
            {
                StopCoroutine(glythAnimationCoroutine);
            }

            glythAnimationCoroutine = StartCoroutine(GlythAnimation(Vector3.zero, 80f, true));
        }

        bIsShowingGlyth = false;
    }

    public void SetCounter(int counter)
    {
        if (counterText)
        {
            counterText.text = counter.ToString();
        }
    }

    public bool IsGlythShowing()
    {
        return bIsShowingGlyth;
    }

    private IEnumerator GlythAnimation(Vector3 targetScale, float speed, bool bDisableWhenDone)
    {
        
        float startTime = Time.time;
        Vector3 startScale = glythImage.transform.localScale;
        // The duration grows with the distance to cover. From zero to one, the magnitude is about
        // 1.732, so at speed 80 the animation takes about 0.022 seconds.
        float duration = (targetScale - startScale).magnitude / speed;
        float percentage = 0f;

        // The image is enabled before the loop, so a shrinking image stays visible while it
        // animates. Only the hide path turns it off at the end.
        glythImage.enabled = true;

        // The loop runs until percentage passes 1. Vector3.Lerp clamps its t to 1, so the last
        // frame lands exactly on targetScale.
        while (percentage <= 1f)
        {
            yield return null;

            percentage = (Time.time - startTime) / duration;
            glythImage.transform.localScale = Vector3.Lerp(startScale, targetScale, percentage);
        }

        if (bDisableWhenDone)
        {
            glythImage.enabled = false;
        }
    }
}
