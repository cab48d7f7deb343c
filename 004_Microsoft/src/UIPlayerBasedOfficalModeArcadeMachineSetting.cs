/*
 * Abstract base for one settings row. AssignSetting binds the row to the owning settings panel and
 * the setting data it edits. Subclasses write their value through Apply or SetSettingValue, and
 * SetSettingValue does nothing until a panel is bound.
 */
using UnityEngine;

public abstract class UIPlayerBasedOfficalModeArcadeMachineSetting : UIElement
{
	protected UIPlayerBasedOfficalModeArcadeMachineSettings machineSettings;

	protected ArcadeGamemodeSettingsData setting;

	public abstract void Apply();

	public virtual void AssignSetting(UIPlayerBasedOfficalModeArcadeMachineSettings machineSettings, ArcadeGamemodeSettingsData setting)
	{
		this.machineSettings = machineSettings;
		this.setting = setting;
	}

	public void SetSettingValue(object value)
	{
		if (machineSettings)
		{
			machineSettings.SetSetting(setting, value);
		}
	}
}
