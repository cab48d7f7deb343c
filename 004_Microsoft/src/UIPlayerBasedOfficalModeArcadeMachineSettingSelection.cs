/*
 * A left/right picker row for bool and string settings. AssignSetting reads the panel's current
 * value into currentIndex and calls AppendCurrentIndex(0) to normalise and display it. The arrow
 * buttons step the index, and Apply writes the chosen value back into the panel's pending
 * settings.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;

public class UIPlayerBasedOfficalModeArcadeMachineSettingSelection : UIPlayerBasedOfficalModeArcadeMachineSetting
{
	[SerializeField]
	private LocalizedString boolTrueString;

	[SerializeField]
	private LocalizedString boolFalseString;

	[SerializeField]
	private TextMeshProUGUI titleText;

	[SerializeField]
	private TextMeshProUGUI itemText;

	[SerializeField]
	private UIButtonSelection buttonSelection;

	/// <summary>
	/// For bool settings, 1 means true and 0 means false. For string settings, this is a position
	/// in the data's GetValues array.
	/// </summary>
	private int currentIndex;

	protected override void Awake()
	{
		base.Awake();
		if (buttonSelection)
		{
			buttonSelection.onLeftButtonClicked += OnLeftButtonClicked;
			buttonSelection.onRightButtonClicked += OnRightButtonClicked;
		}
	}

	public override void Apply()
	{
		if (!machineSettings)
		{
			return;
		}
		if (setting is ArcadeGamemodeSettingsBoolData)
		{
			// Convert.ToBoolean maps any nonzero int to true, so index 1 becomes true.
			machineSettings.SetSetting(setting, Convert.ToBoolean(currentIndex));
			return;
		}
		if (setting is ArcadeGamemodeSettingsStringData arcadeGamemodeSettingsStringData)
		{
			LocalizedString[] values = arcadeGamemodeSettingsStringData.GetValues();
			if (currentIndex >= 0 && currentIndex < values.Length)
			{
				machineSettings.SetSetting(setting, values[currentIndex]);
			}
		}
	}

	private void OnLeftButtonClicked()
	{
		AppendCurrentIndex(-1);
	}

	private void OnRightButtonClicked()
	{
		AppendCurrentIndex(1);
	}

	private void AppendCurrentIndex(int value)
	{
		if (setting is ArcadeGamemodeSettingsBoolData)
		{
			currentIndex += value;
			// This toggles in either direction. From 1, adding 1 gives 2, which is even, so the
			// index becomes 0. From 0, adding -1 gives -1, and -1 % 2 is -1, which is nonzero, so
			// the index becomes 1.
			currentIndex = ((currentIndex % 2 != 0) ? 1 : 0);
			if (itemText)
			{
				if (currentIndex == 1)
				{
					itemText.text = boolTrueString.GetLocalizedString();
				}
				else
				{
					itemText.text = boolFalseString.GetLocalizedString();
				}
			}
		}
		else
		{
			if (!(setting is ArcadeGamemodeSettingsStringData arcadeGamemodeSettingsStringData))
			{
				return;
			}
			LocalizedString[] values = arcadeGamemodeSettingsStringData.GetValues();
			currentIndex += value;
			// Stepping left past the start wraps to the end. With 3 values, 0 plus -1 gives -1,
			// which becomes 3 + -1 = 2. A negative index with a step of 0 becomes Length, and the
			// modulo below turns that into 0.
			if (currentIndex < 0)
			{
				currentIndex = values.Length + value;
				currentIndex = Mathf.Clamp(currentIndex, 0, values.Length);
			}
			// The modulo also wraps one past the end back to 0, e.g. 3 % 3 = 0.
			currentIndex %= values.Length;
			if (itemText)
			{
				itemText.text = values[currentIndex].GetLocalizedString();
			}
		}
	}

	public override void AssignSetting(UIPlayerBasedOfficalModeArcadeMachineSettings machineSettings, ArcadeGamemodeSettingsData setting)
	{
		base.AssignSetting(machineSettings, setting);
		if (titleText)
		{
			titleText.text = setting.GetDisplayName();
		}
		if (setting is ArcadeGamemodeSettingsBoolData)
		{
			// The stored bool is turned into an index with Convert.ToInt32: true gives 1, false
			// gives 0.
			currentIndex = Convert.ToInt32(machineSettings.GetSetting<bool>(setting));
		}
		else if (setting is ArcadeGamemodeSettingsStringData arcadeGamemodeSettingsStringData)
		{
			LocalizedString setting2 = machineSettings.GetSetting<LocalizedString>(setting);
			currentIndex = arcadeGamemodeSettingsStringData.GetIndexOf(setting2);
		}
		// A step of 0 moves nothing; it only normalises the index and fills in the item text.
		AppendCurrentIndex(0);
	}
}
