/*
 * Button subclass that reports every visual state change to stateCallback after the normal
 * transition has run.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIButtonStateCallback : Button
{
    public UIButtonStateCallbackDelegate stateCallback;

    protected override void DoStateTransition(SelectionState state, bool instant)
    {
        base.DoStateTransition(state, instant);

        // The cast maps by numeric value, so the two enums must keep matching values.
        stateCallback?.Invoke((UISelectionState)state, instant);
    }

    public delegate void UIButtonStateCallbackDelegate(UISelectionState state, bool instant);
}
