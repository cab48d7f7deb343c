/*
 * A settings panel for the chosen map. It keeps pending values keyed by setting key and builds one
 * row per setting data: selection rows for bool and string data, slider rows for int and float
 * data. Show(modeData, map) clears the pending values when the map changes. It then seeds them
 * from the global settings manager when the lobby's active mode uses that map and the manager's
 * mode matches. Rows read through GetSetting and write through SetSetting, and Apply asks every
 * row to write before the panel hides. ApplySettingsGlobal later pushes the pending values to the
 * manager.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedOfficalModeArcadeMachineSettings : UIPlayerBasedElement
{
	[SerializeField]
	private RectTransform content;

	[SerializeField]
	private UIPlayerBasedOfficalModeArcadeMachineSettingSelection selectionPrefab;

	[SerializeField]
	private UIPlayerBasedOfficalModeArcadeMachineSettingSlider sliderPrefab;

	[SerializeField]
	private Button applyButton;

	[SerializeField]
	private Button defaultButton;

	[SerializeField]
	private Button cancelButton;

	/// <summary>
	/// Pending values keyed by GetSettingKey. An entry here overrides defaults in GetSetting.
	/// </summary>
	private Dictionary<string, object> modifiedSettings = new Dictionary<string, object>();

	private List<UIPlayerBasedOfficalModeArcadeMachineSetting> options = new List<UIPlayerBasedOfficalModeArcadeMachineSetting>();

	private ArcadeOfficalModeSceneData currentMap;

	protected override void Awake()
	{
		base.Awake();
		if (applyButton)
		{
			applyButton.onClick.AddListener(OnApplyButtonPressed);
		}
		if (defaultButton)
		{
			defaultButton.onClick.AddListener(OnDefaultButtonPressed);
		}
		if (cancelButton)
		{
			cancelButton.onClick.AddListener(OnCancelButtonPressed);
		}
	}

	private void OnCancelButtonPressed()
	{
		// Cancel only hides the panel. Values the rows have not applied are lost because the rows
		// are rebuilt on the next Show, while earlier applied values stay pending.
		Hide();
	}

	private void OnDefaultButtonPressed()
	{
		// Clears both the local pending values and the manager's modified settings, then rebuilds
		// the rows so they show defaults.
		DefaultSettings();
		RefreshOptions();
	}

	private void OnApplyButtonPressed()
	{
		for (int i = 0; i < options.Count; i++)
		{
			// Every row writes its current value, so even values left at default become pending
			// entries.
			options[i].Apply();
		}
		Hide();
	}

	public void Show(ArcadeOfficalModeData modeData, ArcadeOfficalModeSceneData currentMap)
	{
		// Reopening for the same map keeps the earlier pending edits instead of reseeding them.
		if (this.currentMap != currentMap)
		{
			this.currentMap = currentMap;
			modifiedSettings.Clear();
			ArcadeLobbyInfoInstance lobbyInstance = UnitySingleton<ArcadeInstance>.Instance.GetLobbyInstance();
			if (lobbyInstance)
			{
				ArcadeActiveModeInfo activeModeInfo = lobbyInstance.GetActiveModeInfo();
				// Seeding only happens when the lobby's active mode is on this map and the
				// manager's mode is the same mode data.
				if (activeModeInfo != null && activeModeInfo.sceneData == currentMap)
				{
					ArcadeGamemodeSettingsManager instance = UnitySingleton<ArcadeGamemodeSettingsManager>.Instance;
					if (instance && instance.GetMode() == modeData)
					{
						instance.GetModifiedSettings(modifiedSettings);
					}
				}
			}
		}
		Show();
	}

	public override void Show()
	{
		base.Show();
		// Every Show rebuilds all rows from the current map's settings.
		RefreshOptions();
	}

	private void RefreshOptions()
	{
		foreach (UIPlayerBasedOfficalModeArcadeMachineSetting option in options)
		{
			UnityEngine.Object.Destroy(option.gameObject);
		}
		options.Clear();
		if (currentMap == null)
		{
			return;
		}
		ArcadeGamemodeSettings settings = currentMap.GetSettings();
		if (settings)
		{
			ArcadeGamemodeSettingsData[] settingsDatas = settings.GetSettings();
			if (settingsDatas != null)
			{
				for (int i = 0; i < settingsDatas.Length; i++)
				{
					if (settingsDatas[i])
					{
						// A row that throws while being built is logged and skipped, so the
						// remaining rows still appear.
						try
						{
							CreateOption(settingsDatas[i]);
						}
						catch (Exception ex)
						{
							Debug.LogError(ex.ToString());
						}
					}
				}
			}
		}
		// Up and down navigation is only wired when there are at least two rows. The first row's
		// up and the last row's down go to the cancel button.
		if (options.Count > 1)
		{
			for (int j = 0; j < options.Count; j++)
			{
				Selectable above = GetSelectable(j - 1);
				Selectable current = GetSelectable(j);
				Selectable below = GetSelectable(j + 1);
				if (!above)
				{
					above = cancelButton;
				}
				if (!below)
				{
					below = cancelButton;
				}
				if (current)
				{
					Navigation navigation = current.navigation;
					navigation.mode = Navigation.Mode.Explicit;
					navigation.selectOnUp = above;
					navigation.selectOnDown = below;
					current.navigation = navigation;
				}
			}
		}
		// The cancel button's up and down both go to the last row. With no rows this step is
		// skipped.
		Selectable lastSelectable = GetSelectable(options.Count - 1);
		if (!lastSelectable || !cancelButton)
		{
			return;
		}
		Navigation cancelNavigation = cancelButton.navigation;
		cancelNavigation.mode = Navigation.Mode.Explicit;
		cancelNavigation.selectOnUp = lastSelectable;
		cancelNavigation.selectOnDown = lastSelectable;
		cancelButton.navigation = cancelNavigation;
	}

	private Selectable GetSelectable(int index)
	{
		if (index < 0 || index >= options.Count)
		{
			return null;
		}
		// Takes the first Selectable in the row's children, which is the control that receives
		// focus.
		return options[index].GetComponentInChildren<Selectable>();
	}

	private void CreateOption(ArcadeGamemodeSettingsData settingsData)
	{
		UIPlayerBasedOfficalModeArcadeMachineSetting uIPlayerBasedOfficalModeArcadeMachineSetting = null;
		if (settingsData is ArcadeGamemodeSettingsBoolData)
		{
			uIPlayerBasedOfficalModeArcadeMachineSetting = selectionPrefab;
		}
		else if (settingsData is ArcadeGamemodeSettingsFloatData)
		{
			uIPlayerBasedOfficalModeArcadeMachineSetting = sliderPrefab;
		}
		else if (settingsData is ArcadeGamemodeSettingsIntData)
		{
			uIPlayerBasedOfficalModeArcadeMachineSetting = sliderPrefab;
		}
		else if (settingsData is ArcadeGamemodeSettingsStringData)
		{
			uIPlayerBasedOfficalModeArcadeMachineSetting = selectionPrefab;
		}
		// Data of any other type has no prefab; it is logged and no row is created.
		if (!uIPlayerBasedOfficalModeArcadeMachineSetting)
		{
			Debug.LogError(settingsData.name + "isn't supported");
			return;
		}
		UIPlayerBasedOfficalModeArcadeMachineSetting settingInstance = UnityEngine.Object.Instantiate(uIPlayerBasedOfficalModeArcadeMachineSetting, content, false);
		if (settingInstance)
		{
			settingInstance.AssignSetting(this, settingsData);
			options.Add(settingInstance);
		}
	}

	public bool ApplySettingsGlobal()
	{
		if (modifiedSettings.Count > 0)
		{
			ArcadeGamemodeSettingsManager instance = UnitySingleton<ArcadeGamemodeSettingsManager>.Instance;
			if (instance)
			{
				instance.ApplyModifiedSettings(modifiedSettings);
			}
			// Returns true whenever pending values exist, even if no manager instance is found to
			// receive them.
			return true;
		}
		return false;
	}

	public void DefaultSettings()
	{
		modifiedSettings.Clear();
		ArcadeGamemodeSettingsManager instance = UnitySingleton<ArcadeGamemodeSettingsManager>.Instance;
		if (instance)
		{
			instance.ClearModifiedSettings();
		}
	}

	public void SetSetting(ArcadeGamemodeSettingsData settingsData, object value)
	{
		if (settingsData != null)
		{
			// Inserts a new key or overwrites the existing value, so each setting keeps one
			// pending entry.
			if (!modifiedSettings.ContainsKey(settingsData.GetSettingKey()))
			{
				modifiedSettings.Add(settingsData.GetSettingKey(), value);
			}
			else
			{
				modifiedSettings[settingsData.GetSettingKey()] = value;
			}
		}
	}

	public T GetSetting<T>(ArcadeGamemodeSettingsData settingsData)
	{
		if (settingsData != null)
		{
			// Lookup order is the pending value, then a non-null default from the manager, then
			// the value stored on the setting data itself.
			if (modifiedSettings.TryGetValue(settingsData.GetSettingKey(), out var value))
			{
				return (T)value;
			}
			if (UnitySingleton<ArcadeGamemodeSettingsManager>.Instance.GetDefaultSetting<T>(settingsData.GetSettingKey(), out var defaultValue) && defaultValue != null)
			{
				return defaultValue;
			}
			return (T)settingsData.GetValue();
		}
		return default(T);
	}
}
