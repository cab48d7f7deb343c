/*
 * Abstract base for option rows: a Selectable with abstract apply, discard, show, hide and move
 * hooks and an onDirty callback. Its SetShow routes a bool to Show or Hide.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[DisallowMultipleComponent]
public abstract class UIOptionsMenuSettingBase : Selectable, IUIMove
{
    public System.Action onDirty;
    public abstract void ApplyOption();
    public abstract void DiscardOption();
    public abstract void Hide();
    public abstract void Show();
    public abstract void TriggerChanged();
    public abstract void OnUIMove(AxisEventData axisEvent);
    public abstract UIMoveDirectionHold GetHoldingButtonDirection();


    public void SetShow(bool bShow)
    {
        if(bShow)
        {
            Show();
        }
        else
        {
            Hide();
        }
    }
}
