/*
 * Base class for one tab of the options menu. A subclass fills CreateOptionsPage_Internal with
 * calls to the CreateOption helpers. Each helper instantiates a prefab under layoutRoot,
 * initialises it and records it in uiOptions. CreateOptionsPage then forwards every recorded
 * widget's onDirty to the page's own onDirty. ShowPage and HidePage swap the tab sprite and widget
 * visibility, and Apply or Discard forward to each widget. Clear the page before rebuilding it, as
 * ClearAndCreateOptionsPage does, otherwise the rows are duplicated.
 */
using System;
using System.Collections.Generic;
using Rewired;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization.Settings;

[DisallowMultipleComponent]
public abstract class UIOptionsPage:UIElement
{
	[SerializeField]
	[Header("Prefabs")]
	private UIOptionsMenuSettingSelection selectionPrefab;
	[SerializeField]
	private UIOptionsMenuSettingSlider sliderPrefab;
	[SerializeField]
	[Header("Init")]
	private RectTransform layoutRoot;
	[SerializeField]
	private Button tabButton;
	[SerializeField]
	private Sprite tabButton_Show;
	[SerializeField]
	private Sprite tabButton_Hidden;
	/// <summary>
	/// Every widget created through the helpers, in creation order; index 0 is the one a gamepad
	/// selects first.
	/// </summary>
	private List<UIOptionsMenuSettingBase> uiOptions = new List<UIOptionsMenuSettingBase>();
	/// <summary>
	/// True between ShowPage and HidePage; it limits gamepad reselection to the visible page.
	/// </summary>
	private bool bPageActive;
	protected abstract void CreateOptionsPage_Internal(Player player);
	protected override void OnEnable()
	{
		base.OnEnable();
		if(tabButton)
			tabButton.gameObject.SetActive(true);
	}
	protected override void OnDisable()
	{
		base.OnDisable();
		if(tabButton)
			tabButton.gameObject.SetActive(false);
	}
	protected UIOptionsMenuSettingSelection CreateOptionBool(string title, bool bCurrentValue
	                                                         , Action<bool> onApplySelected
	                                                         , bool bTab = false)
	{
		// Index 0 is Off and index 1 is On, so Convert.ToInt32(false or true) picks the matching
		// entry, and Convert.ToBoolean maps the chosen index back, with any nonzero value meaning
		// true.
		string[] selections =
			{
				LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_Off")
			,
				LocalizationSettings.StringDatabase.GetLocalizedString("Settings"
				                                                       , "UI_Graphics_On")
			};
		return CreateOption(title, selections, Convert.ToInt32(bCurrentValue)
		                    , delegate(int x)
		                      {
			                      onApplySelected?.Invoke(Convert.ToBoolean(x));
		                      }, bTab);
	}
	protected UIOptionsMenuSettingSelection CreateOption(string title, string[] selections
	                                                     , int selectedIndex
	                                                     , Action<int> onApplySelected
	                                                     , bool bTab = false)
	{
		// Returns null without creating anything when the prefab or the layout root is unassigned.
		if(!selectionPrefab || !layoutRoot)
			return null;
		UIOptionsMenuSettingSelection result = Instantiate(selectionPrefab, layoutRoot, false);
		if(result)
		{
			result.Initalize(title, selections, selectedIndex, onApplySelected, null
			                 , bTab);
			uiOptions.Add(result);
		}
		return result;
	}
	protected UIOptionsMenuSettingSlider CreateOption(string title, float initialValue
	                                                  , Action<float> onApplySelected = null, float rangeMin = 0f
	                                                  , float rangeMax = 1f
	                                                  , Action<float> onDiscardSelected = null
	                                                  , bool bTab = false)
	{
		if(!sliderPrefab || !layoutRoot)
			return null;
		UIOptionsMenuSettingSlider result = Instantiate(sliderPrefab, layoutRoot, false);
		if(result)
		{
			result.Initalize(title, initialValue, onApplySelected, onDiscardSelected
			                 , rangeMin, rangeMax, bTab);
			uiOptions.Add(result);
		}
		return result;
	}
	/// <summary>
	/// Label keys are built as UI_Graphics_ plus the enum type name plus _ plus the member name;
	/// for a hypothetical enum Quality with Low, that is UI_Graphics_Quality_Low. Enum.GetValues
	/// and Enum.GetNames list members in the same value order, so a chosen index maps back to the
	/// matching value.
	/// </summary>
	protected UIOptionsMenuSettingSelection CreateEnumOption<T>(string title, T current
	                                                            , Action<T> onApplySelected)
		where T:Enum
	{
		Array values = Enum.GetValues(typeof(T));
		string[] names = Enum.GetNames(typeof(T));
		string[] labels = new string[names.Length];
		for(int i = 0; i < labels.Length; i++)
			labels[i] = LocalizationSettings.StringDatabase
			                                .GetLocalizedString("Settings"
			                                                    ,
			                                                    "UI_Graphics_" + typeof(T).Name
			                                                    + "_" + names[i]);
		// Gives -1 when current's name matches no member, for example an undefined numeric value.
		int findIndex = Array.FindIndex(names, x => x == current.ToString());
		return CreateOption(title, labels, findIndex, delegate(int x)
		                                              {
			                                              onApplySelected
				                                              ?.Invoke((T)values.GetValue(x));
		                                              });
	}
	public void SetOnTabClicked(Action<UIOptionsPage> onTabClicked)
	{
		if(tabButton)
		{
			// Clears earlier listeners so repeated calls replace the handler instead of stacking
			// it.
			tabButton.onClick.RemoveAllListeners();
			tabButton.onClick.AddListener(delegate { onTabClicked?.Invoke(this); });
		}
	}
	protected virtual void DestroyOptionsMenu()
	{
		// Unity's Destroy is deferred to the end of the frame, but the list is emptied at once so
		// a rebuild in the same frame starts clean.
		foreach(UIOptionsMenuSettingBase ui in uiOptions)
			Destroy(ui.gameObject);
		uiOptions.Clear();
	}
	public void ClearOptionsPage()
	{
		DestroyOptionsMenu();
	}
	/// <summary>
	/// Only widgets already in uiOptions when the subclass returns get their onDirty forwarded.
	/// </summary>
	public void CreateOptionsPage(Player player)
	{
		CreateOptionsPage_Internal(player);
		foreach(UIOptionsMenuSettingBase ui in uiOptions)
		{
			if(ui)
				ui.onDirty += OnDirty;
		}
	}
	public System.Action onDirty;
	private void OnDirty()
	{
		onDirty?.Invoke();
	}
	public void ClearAndCreateOptionsPage(Player player)
	{
		ClearOptionsPage();
		CreateOptionsPage(player);
	}
	protected override void OnLastActiveControllerChanged(ControllerType controllerType
	                                                      , Controller controller)
	{
		base.OnLastActiveControllerChanged(controllerType, controller);
		// A page that is not visible must not take focus when the controller changes.
		if(bPageActive)
		{
			if(uiOptions.Count > 0)
			{
				// A switch to a joystick selects the first row, so gamepad navigation has a
				// starting point.
				if(GetActiveControllerType() == ControllerType.Joystick)
					UnitySingleton<ConstantEventSystem>.Instance
					                                   .SetSelected(uiOptions[0].gameObject);
			}
		}
	}
	public void ShowPage()
	{
		// Without the event system the page is not shown and bPageActive stays false.
		if(!UnitySingleton<ConstantEventSystem>.Instance)
			return;
		if(tabButton)
		{
			// The active tab's button is disabled while its page is shown and enabled again by
			// HidePage.
			tabButton.interactable = false;
			Image tabButtonImage = tabButton.image;
			if(tabButtonImage)
				tabButtonImage.sprite = tabButton_Show;
		}
		SetShowOptions(true);
		bPageActive = true;
		if(uiOptions.Count > 0)
		{
			if(GetActiveControllerType() == ControllerType.Joystick)
				UnitySingleton<ConstantEventSystem>.Instance.SetSelected(uiOptions[0].gameObject);
		}
		if(layoutRoot)
			LayoutRebuilder.ForceRebuildLayoutImmediate(layoutRoot);
	}
	public void HidePage()
	{
		if(tabButton)
		{
			tabButton.interactable = true;
			Image tabButtonImage = tabButton.image;
			if(tabButtonImage)
				tabButtonImage.sprite = tabButton_Hidden;
		}
		SetShowOptions(false);
		bPageActive = false;
	}
	private void SetShowOptions(bool bShow)
	{
		for(int i = uiOptions.Count - 1; i >= 0; --i)
		{
			UIOptionsMenuSettingBase ui = uiOptions[i];
			if(ui)
			{
				ui.SetShow(bShow);
				// Showing also re-raises each widget's changed notification, so listeners such as
				// a live preview catch up with the current value.
				if(bShow)
					ui.TriggerChanged();
			}
		}
	}
	public virtual void Apply()
	{
		foreach(UIOptionsMenuSettingBase ui in uiOptions)
			ui.ApplyOption();
		// Saving happens after every widget applies, because the apply callbacks write into the
		// save data that SaveAll then stores.
		SaveGameManager.Instance.SaveAll();
		SaveGameManager.Instance.ApplyAllSettings();
	}
	public virtual void Discard()
	{
		foreach(UIOptionsMenuSettingBase ui in uiOptions)
			ui.DiscardOption();
	}
	public RectTransform GetLayoutRoot()
	{
		return layoutRoot;
	}
}
