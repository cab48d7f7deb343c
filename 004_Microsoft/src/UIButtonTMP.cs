/*
 * Fades a button's TextMeshPro label to a per-state color whenever UIButtonStateCallback reports a
 * state change. The label is looked up on the first callback. Each new state stops the running
 * fade and starts a new one from the current color, so quick changes blend from wherever the last
 * fade stopped.
 */
using System.Collections;
using TMPro;
using UnityEngine;

[RequireComponent(typeof(UIButtonStateCallback))]
public class UIButtonTMP : MonoBehaviour
{
    private const float TextAnimationSeconds = 0.1f;

    [SerializeField]
    private Color disabledTextColor;

    [SerializeField]
    private Color normalTextColor;

    [SerializeField]
    private Color pressedTextColor;

    [SerializeField]
    private Color highlightedTextColor;

    [SerializeField]
    private Color selectedTextColor;

    private Coroutine lerpTextColorCoroutine;
    private TextMeshProUGUI textMeshPro;

    private void Awake()
    {
        GetComponent<UIButtonStateCallback>().stateCallback += StateCallback;
    }

    private void StateCallback(UISelectionState state, bool bInstant)
    {
        if (!textMeshPro)
        {
            textMeshPro = GetComponentInChildren<TextMeshProUGUI>();
        }

        // Stopping first keeps two fades from writing the color on the same frame.
        if (lerpTextColorCoroutine != null)
        {
            StopCoroutine(lerpTextColorCoroutine);
            lerpTextColorCoroutine = null;
        }

        switch (state)
        {
            case UISelectionState.Disabled:
                lerpTextColorCoroutine = StartCoroutine(LerpTextColor(textMeshPro, disabledTextColor, TextAnimationSeconds));
                break;
            case UISelectionState.Normal:
                lerpTextColorCoroutine = StartCoroutine(LerpTextColor(textMeshPro, normalTextColor, TextAnimationSeconds));
                break;
            case UISelectionState.Pressed:
                lerpTextColorCoroutine = StartCoroutine(LerpTextColor(textMeshPro, pressedTextColor, TextAnimationSeconds));
                break;
            case UISelectionState.Highlighted:
                lerpTextColorCoroutine = StartCoroutine(LerpTextColor(textMeshPro, highlightedTextColor, TextAnimationSeconds));
                break;
            case UISelectionState.Selected:
                lerpTextColorCoroutine = StartCoroutine(LerpTextColor(textMeshPro, selectedTextColor, TextAnimationSeconds));
                break;
        }
    }

    private IEnumerator LerpTextColor(TextMeshProUGUI text, Color toColor, float seconds)
    {
        Color fromColor = text.color;
        float time = Time.time;
        float percent = 0.0f;

        // The first step waits one frame, so the color does not change on the frame of the state
        // change.
        while (percent <= 1.0f)
        {
            yield return null;

            // Example: 0.05 s after the start gives 0.5, which is halfway. The last pass goes past
            // 1, and Color.Lerp clamps it so the text ends exactly on toColor.
            percent = (Time.time - time) / seconds;

            text.color = Color.Lerp(fromColor, toColor, percent);
        }
    }
}
