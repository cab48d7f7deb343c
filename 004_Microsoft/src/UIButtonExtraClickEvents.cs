/*
 * Sorts pointer clicks on this object by mouse button into three UnityEvents. Each event passes
 * this component, so one listener can tell many buttons apart.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class UIButtonExtraClickEvents : MonoBehaviour, IPointerClickHandler
{
    public UnityEvent<UIButtonExtraClickEvents> onLeftClick = new UnityEvent<UIButtonExtraClickEvents>();
    public UnityEvent<UIButtonExtraClickEvents> onMiddleClick = new UnityEvent<UIButtonExtraClickEvents>();
    public UnityEvent<UIButtonExtraClickEvents> onRightClick = new UnityEvent<UIButtonExtraClickEvents>();

    /// <summary>
    /// Only one of the three events fires per click, chosen by eventData.button.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            onLeftClick.Invoke(this);
        }
        else if (eventData.button == PointerEventData.InputButton.Middle)
        {
            onMiddleClick.Invoke(this);
        }
        else if (eventData.button == PointerEventData.InputButton.Right)
        {
            onRightClick.Invoke(this);
        }
    }
}
