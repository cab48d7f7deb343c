/*
 * Holds one typed value for an options-menu entry and keeps the value given to Initalize as the
 * baseline. Applying passes the current value to onApply, while discarding restores the baseline.
 * Each change made through SetCurrentOption or TriggerChanged raises onDirty, then onChanged.
 */
using System;
using UnityEngine.EventSystems;

public abstract class UIOptionsMenuSetting<T> : UIOptionsMenuSettingBase
{
	protected Action<T> onApply;
	protected Action<T> onDiscard;

	protected Action<T> onChanged;

	private T currentOption;

	private T defaultOption;
	
	public void AddOnChangedDelegate(Action<T> callback)
	{
		onChanged += callback;
	}

	public void RemoveOnChangedDelegate(Action<T> callback)
	{
		onChanged -= callback;
	}

	protected void Initalize(T currentOption, Action<T> onApply, Action<T> onDiscard = null)
	{
		this.currentOption = currentOption;
		// The initial value doubles as the baseline that DiscardOption reverts to, and nothing
		// here updates it after an apply.
		defaultOption = currentOption;
		this.onApply = onApply;
		this.onDiscard = onDiscard;
	}

	public override void ApplyOption()
	{
		onApply?.Invoke(currentOption);
	}

	public override void DiscardOption()
	{
		// Reverting through SetCurrentOption raises onDirty and onChanged before onDiscard runs.
		SetCurrentOption(defaultOption);
		onDiscard?.Invoke(defaultOption);
	}

	public override void TriggerChanged()
	{
		OnCurrentOptionChanged(currentOption);
	}

	protected virtual void OnCurrentOptionChanged(T currentOption)
	{
		onDirty?.Invoke();
		onChanged?.Invoke(currentOption);
	}

	public override void Hide()
	{
		gameObject.SetActive(false);
	}

	public override void Show()
	{
		gameObject.SetActive(true);
	}

	public override void OnUIMove(AxisEventData axisEvent)
	{
	}

	protected void SetCurrentOption(T currentOption)
	{
		this.currentOption = currentOption;
		OnCurrentOptionChanged(currentOption);
	}

	public T GetCurrentOption()
	{
		return currentOption;
	}

	public T GetDefaultOption()
	{
		return defaultOption;
	}
}
