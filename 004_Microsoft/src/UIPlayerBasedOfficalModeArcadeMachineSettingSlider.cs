/*
 * A slider row for int and float settings. AssignSetting sets the slider's range and whole-number
 * mode from the setting data, sets the UISlider step speed to a fifth of the range, and loads the
 * current value. Each value change refreshes the number label. Apply writes the slider value back
 * into the panel, truncated to int for int settings.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedOfficalModeArcadeMachineSettingSlider : UIPlayerBasedOfficalModeArcadeMachineSetting
{
	[SerializeField]
	private Slider slider;

	[SerializeField]
	private TextMeshProUGUI titleText;

	[SerializeField]
	private TextMeshProUGUI numberText;

	[SerializeField]
	private UISlider uISlider;

	protected override void Awake()
	{
		base.Awake();
		if (slider)
		{
			slider.onValueChanged.AddListener(OnValueChanged);
		}
	}

	public override void AssignSetting(UIPlayerBasedOfficalModeArcadeMachineSettings machineSettings, ArcadeGamemodeSettingsData setting)
	{
		base.AssignSetting(machineSettings, setting);
		if (titleText)
		{
			titleText.text = setting.GetDisplayName();
		}
		if (!slider)
		{
			return;
		}
		if (setting is ArcadeGamemodeSettingsIntData arcadeGamemodeSettingsIntData)
		{
			slider.wholeNumbers = true;
			slider.minValue = arcadeGamemodeSettingsIntData.GetMinValue();
			slider.maxValue = arcadeGamemodeSettingsIntData.GetMaxValue();
			if (uISlider)
			{
				// The step speed is a fifth of the range, e.g. min 0 and max 10 give 2.
				uISlider.SetSliderSpeed((arcadeGamemodeSettingsIntData.GetMaxValue() - arcadeGamemodeSettingsIntData.GetMinValue()) / 5f);
			}
			// Unity's Slider fires onValueChanged when a new value differs from the old one, which
			// refreshes the number label.
			slider.value = machineSettings.GetSetting<int>(setting);
		}
		else
		{
			// Any setting that is not int data takes the float path.
			ArcadeGamemodeSettingsFloatData arcadeGamemodeSettingsFloatData = setting as ArcadeGamemodeSettingsFloatData;
			slider.wholeNumbers = false;
			slider.minValue = arcadeGamemodeSettingsFloatData.GetMinValue();
			slider.maxValue = arcadeGamemodeSettingsFloatData.GetMaxValue();
			if (uISlider)
			{
				uISlider.SetSliderSpeed((arcadeGamemodeSettingsFloatData.GetMaxValue() - arcadeGamemodeSettingsFloatData.GetMinValue()) / 5f);
			}
			slider.value = machineSettings.GetSetting<float>(setting);
		}
	}

	private void OnValueChanged(float value)
	{
		if (setting is ArcadeGamemodeSettingsIntData)
		{
			if (numberText)
			{
				// Int settings show the value truncated to a whole number.
				numberText.text = ((int)value).ToString();
			}
		}
		else if (numberText)
		{
			// Float settings show two decimals, e.g. 1.5 shows as "1.50".
			numberText.text = $"{value:0.00}";
		}
	}

	public override void Apply()
	{
		if (machineSettings)
		{
			if (setting is ArcadeGamemodeSettingsIntData)
			{
				machineSettings.SetSetting(setting, (int)slider.value);
			}
			else
			{
				machineSettings.SetSetting(setting, slider.value);
			}
		}
	}
}
