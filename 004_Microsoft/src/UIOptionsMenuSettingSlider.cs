/*
 * Hosts a float setting as a UI slider. Initalize sets up the shared setting state, the slider
 * range, the tab and the title. After that, every slider value change, whether from dragging or
 * from gamepad movement in OnUIMove, goes through OnSliderValueChanged into SetCurrentOption.
 * Selection and state changes recolour the title and are passed on to the inner slider, so the row
 * and its slider look and behave as one control.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIOptionsMenuSettingSlider:UIOptionsMenuSetting<float>
{
	/// <summary>
	/// Subscribes once at startup, so any later write to slider.value that changes it reports the
	/// new value to the setting.
	/// </summary>
	protected override void Awake()
	{
		if(slider)
			slider.onValueChanged.AddListener(OnSliderValueChanged);
	}
	public void Initalize(string title, float initialValue, Action<float> onApply
	                      , Action<float> onDiscard = null, float rangeMin = 0f, float rangeMax = 1f
	                      , bool bTab = false)
	{
		// The base initialisation runs first, so the value change fired by the slider assignment
		// below already has a set-up setting to report to.
		Initalize(
		          initialValue, onApply, onDiscard);
		if(slider)
		{
			// The range is set before the value so the value is not clamped to the old range; with
			// the default 0 to 1 range, an initial FOV of 60 would otherwise become 1.
			slider.minValue = rangeMin;
			slider.maxValue = rangeMax;
			slider.value = initialValue;
		}
		if(tab)
			tab.SetActive(bTab);
		if(titleText)
			titleText.SetText(title);
	}
	private void OnSliderValueChanged(float value)
	{
		SetCurrentOption(value);
	}
	public override void OnUIMove(AxisEventData eventData)
	{
		base.OnUIMove(eventData);
		if(slider)
		{
			float value = slider.value;
			// The step scales with half the sum of the absolute range ends. For 0.1 to 2 that is
			// 1.05, so a full stick deflection at 60 fps adds about 0.0175 per frame. For 30 to 90
			// it is 60, which adds about 1 per frame.
			float timesValue = (Mathf.Abs(slider.minValue) + Mathf.Abs(slider.maxValue)) * 0.5f;
			Slider.Direction sliderDirection = slider.direction;
			switch(sliderDirection)
			{
				case Slider.Direction.LeftToRight:
				case Slider.Direction.RightToLeft:
				{
					value += eventData.moveVector.x * Time.deltaTime * timesValue;
					break;
				}
				case Slider.Direction.BottomToTop:
				case Slider.Direction.TopToBottom:
				{
					value += eventData.moveVector.y * Time.deltaTime * timesValue;
					break;
				}
			}
			// Unity's Slider clamps this assignment to its range and fires onValueChanged, which
			// pushes the new value into the setting.
			slider.value = value;
		}
	}
	public override void OnSelect(BaseEventData eventData)
	{
		base.OnSelect(eventData);
		if(titleText)
			titleText.color = selectedTextColor;
		if(slider)
			slider.OnSelect(eventData);
	}
	public override void OnDeselect(BaseEventData eventData)
	{
		base.OnDeselect(eventData);
		if(titleText)
			titleText.color = deselectedTextColor;
		if(slider)
			slider.OnDeselect(eventData);
	}
	protected override void DoStateTransition(SelectionState state, bool instant)
	{
		base.DoStateTransition(state, instant);
		switch(state)
		{
			case SelectionState.Normal:
			{
				if(titleText)
					titleText.color = deselectedTextColor;
				break;
			}
			case SelectionState.Highlighted:
			case SelectionState.Pressed:
			case SelectionState.Selected:
			{
				if(titleText)
					titleText.color = selectedTextColor;
				break;
			}
			case SelectionState.Disabled:
			{
				if(titleText)
					titleText.color = disabledTextColor;
				break;
			}
		}
		// Keeps the inner slider's interactable flag the same as the row's, so a disabled row
		// cannot be dragged.
		slider.interactable = interactable;
	}
	/// <summary>
	/// Reports the axis that held-button repeat should use, matching the slider's orientation; an
	/// unlisted direction gives None.
	/// </summary>
	public override UIMoveDirectionHold GetHoldingButtonDirection()
	{
		Slider.Direction sliderDirection = slider.direction;
		switch(sliderDirection)
		{
			case Slider.Direction.LeftToRight:
			case Slider.Direction.RightToLeft:
				return UIMoveDirectionHold.Horizontal;
			case Slider.Direction.BottomToTop:
			case Slider.Direction.TopToBottom:
				return UIMoveDirectionHold.Vertical;
			default:
				return UIMoveDirectionHold.None;
		}
	}
	[SerializeField]
	private TMP_Text titleText;
	[SerializeField]
	private Slider slider;
	[SerializeField]
	private Color selectedTextColor = Color.white;
	[SerializeField]
	private Color deselectedTextColor = Color.white;
	[SerializeField]
	private Color disabledTextColor = Color.white;
	[SerializeField]
	private GameObject tab;
}
