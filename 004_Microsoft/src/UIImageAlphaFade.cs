/*
 * Each frame while a fade state is set, moves the graphic's alpha toward 1 or 0 on unscaled time,
 * then clears the state and calls onAlphaFadeFinished once the target is reached;
 * SetAlphaFadeState starts or stops a fade and IsRunning polls it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Fades an image's alpha to full or to none over fadeSeconds (unscaled time) and reports when a
/// fade has finished.
/// </summary>
public class UIImageAlphaFade : MonoBehaviour
{
    public enum UIImageAlphaFadeState
    {
        None,
        ToFullAlpha,
        ToNoAlpha
    }

    [SerializeField] private Graphic image;
    [SerializeField] private float fadeSeconds = 0.5f;

    public Action onAlphaFadeFinished;

    private UIImageAlphaFadeState state = UIImageAlphaFadeState.None;

    private void Awake()
    {
        if (!image)
        {
            image = GetComponent<Graphic>();
        }
    }

    public void SetAlphaFadeState(UIImageAlphaFadeState state)
    {
        this.state = state;
    }

    public bool IsRunning()
    {
        return state != UIImageAlphaFadeState.None;
    }

    private void Update()
    {
        if (state == UIImageAlphaFadeState.None || !image)
        {
            return;
        }

        float target = state == UIImageAlphaFadeState.ToFullAlpha ? 1.0f : 0.0f;
        Color color = image.color;
        // Each step covers unscaledDeltaTime/fadeSeconds of the full range: with 0.5 s, a 0.1 s
        // frame moves alpha by 0.2; zero or less jumps to target.
        color.a = fadeSeconds > 0.0f ? Mathf.MoveTowards(color.a, target, Time.unscaledDeltaTime / fadeSeconds) : target;
        image.color = color;

        if (Mathf.Approximately(color.a, target))
        {
            state = UIImageAlphaFadeState.None;
            onAlphaFadeFinished?.Invoke();
        }
    }
}
