/*
 * A Selectable that stands for a left/right selector made of two Buttons. OnUIMove turns a left or
 * right move into a submit on the matching Button, so the arrows act as if pressed. Clicks on
 * either Button are passed on as onLeftButtonClicked or onRightButtonClicked. Select, deselect and
 * interactable changes are copied onto both Buttons, so they share its highlight and enabled
 * state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

[DisallowMultipleComponent]
public class UIButtonSelection : Selectable, IUIMove
{
    [SerializeField]
    private Button leftButton;
    [SerializeField]
    private Button rightButton;

    public Action<UIButtonSelection> onSelect;
    public Action<UIButtonSelection> onDeselect;

    public Action onLeftButtonClicked;
    public Action onRightButtonClicked;

	/// <summary>
	/// Listeners are added once here, so a Button assigned after Awake is not wired.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		if (leftButton)
		{
			leftButton.onClick.AddListener(() =>
			{
                onLeftButtonClicked?.Invoke();
            });
		}
		if (rightButton)
		{
			rightButton.onClick.AddListener(() =>
			{
                onRightButtonClicked?.Invoke();
            });
		}
	}

	/// <summary>
	/// Static list reused by every instance, so no new list is made on each move; it is cleared
	/// before each fill.
	/// </summary>
	static List<ISubmitHandler> cache = new List<ISubmitHandler>();
    /// <summary>
    /// Up and down moves are ignored. Example: a Left move calls Button.OnSubmit on leftButton,
    /// which invokes its onClick; the listener added in Awake then raises onLeftButtonClicked.
    /// </summary>
    public void OnUIMove(AxisEventData eventData)
    {
        MoveDirection dir = eventData.moveDir;
        switch (dir)
        {
            case MoveDirection.Left:
				if (leftButton)
				{
					cache.Clear();
					leftButton.GetComponents<ISubmitHandler>(cache);
					foreach (ISubmitHandler moveHandler in cache)
					{
						moveHandler.OnSubmit(eventData);
					}
				}
				break;
            case MoveDirection.Right:
				if (rightButton)
				{
					cache.Clear();
					rightButton.GetComponents<ISubmitHandler>(cache);
					foreach (ISubmitHandler moveHandler in cache)
					{
						moveHandler.OnSubmit(eventData);
					}
				}
				break;
        }
    }
    
    /// <summary>
    /// Both Buttons get the same select event, so they show their selected look together with this
    /// one.
    /// </summary>
    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);
        if(rightButton)
            rightButton.OnSelect(eventData);
        if(leftButton)
            leftButton.OnSelect(eventData);
        onSelect?.Invoke(this);
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        base.OnDeselect(eventData);
        if(rightButton)
            rightButton.OnDeselect(eventData);
        if(leftButton)
            leftButton.OnDeselect(eventData);
        onDeselect?.Invoke(this);
    }

    /// <summary>
    /// Sets this Selectable first and then each assigned Button to the same value.
    /// </summary>
    public virtual void SetInteractable(bool bInteractable)
    {
        interactable = bInteractable;
        if(rightButton)
            rightButton.interactable = bInteractable;
        if(leftButton)
            leftButton.interactable = bInteractable;
    }
    
	/// <summary>
	/// Always returns None, so callers never see a held direction.
	/// </summary>
	public UIMoveDirectionHold GetHoldingButtonDirection()
	{
		return UIMoveDirectionHold.None;
	}
}
