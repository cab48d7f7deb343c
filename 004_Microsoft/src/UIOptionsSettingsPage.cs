/*
 * Builds the general settings tab. It finds the player's settings data by save slot and then adds
 * rows for language, the player-one gamepad toggle, sensitivity, invert Y, FOV, easy grab,
 * vibration and minimap lock. Each row's apply callback writes into the captured SaveOptionsData
 * or SavePlayerSettingsData object, which the base Apply then saves. The FOV row also previews the
 * value on the player's gameplay camera while it changes and restores the camera on discard.
 */
using Rewired;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

public class UIOptionsSettingsPage:UIOptionsPage
{
	/// <summary>
	/// Marks the entry whose locale code equals the saved language; if none matches, the first
	/// locale stays selected.
	/// </summary>
	private void CreateLanguageOption()
	{
		SaveOptionsData optionsData = SaveGameManager.Instance.GetOptionsData();
		if(optionsData == null)
			return;
		string titleText = LocalizationSettings.StringDatabase
		                                       .GetLocalizedString("Settings"
		                                                           ,
		                                                           "UI_Settings_Language_Title");
		string[] languageNames = new string[LocalizationSettings.AvailableLocales.Locales.Count];
		int languageIndex = 0;
		for(int i = 0; i < LocalizationSettings.AvailableLocales.Locales.Count; i++)
		{
			Locale locale = LocalizationSettings.AvailableLocales.Locales[i];
			if(locale.Identifier.Code == optionsData.language)
				languageIndex = i;
			// Each language name is looked up in its own locale, so every entry shows in the
			// language it names.
			languageNames[i] = LocalizationSettings.StringDatabase
			                                       .GetLocalizedString("Languages"
			                                                           , "Language_" + locale.Identifier.Code
			                                                           , locale);
		}
		CreateOption(titleText, languageNames, languageIndex, delegate(int x)
		{
			if(optionsData != null)
				optionsData.language = LocalizationSettings.AvailableLocales.Locales[x]
				                                           .Identifier.Code;
		})
		.interactable = (UnitySingleton<GameInstance>.Instance.GetActiveLoadScene()
		                 == LoadScene.MainMenu
		                 || UnitySingleton<GameInstance>.Instance.GetActiveLoadScene()
		                 == LoadScene.Invaild);
	}
	/// <summary>
	/// With a player controller, the settings come from that controller's selected save slot;
	/// without one, they come from the last selected player slot.
	/// </summary>
	protected override void CreateOptionsPage_Internal(Player player)
	{
		PlayerController playerController = UnitySingleton<GameInstance>.Instance
		                                                                .GetPlayerController(player);
		if(playerController)
			OnSettingsDataLoaded(player, SaveGameManager.Instance
			                                            .GetPlayerSettingsData(playerController
				                                            .GetPlayerSaveSelectedSlot()));
		else
			OnSettingsDataLoaded(player
			                     , SaveGameManager.Instance
			                                      .GetPlayerSettingsData(SaveGameManager.Instance
				                                      .GetLastSelectedPlayerSlot()));
	}
	/// <summary>
	/// The page stays empty if the player, the options data or the settings data is missing.
	/// </summary>
	private void OnSettingsDataLoaded(Player player, SavePlayerSettingsData settingsData)
	{
		if(player == null)
			return;
		SaveOptionsData optionsData = SaveGameManager.Instance.GetOptionsData();
		if(optionsData == null)
			return;
		if(settingsData == null)
			return;
		string title = null;
		PlayerController pC = UnitySingleton<GameInstance>.Instance.GetPlayerController(player);
		CreateLanguageOption();
		// The gamepad toggle appears only when there is no controller or its local player id is 0,
		// and never on console platforms.
		if(!pC || pC.GetLocalPlayerid() == 0)
		{
			if(!Application.isConsolePlatform)
			{
				title = LocalizationSettings.StringDatabase
				                            .GetLocalizedString("Settings"
				                                                ,
				                                                "UI_Settings_EnablePlayer1Gamepad");
				CreateOptionBool(title, optionsData.bUsePlayerOneGamepad, delegate(bool x)
				{
					if(optionsData != null)
						optionsData.bUsePlayerOneGamepad = x;
				});
			}
		}
		title = LocalizationSettings.StringDatabase.GetLocalizedString("Settings"
		                                                               , "UI_Settings_Sensitivity");
		// Sensitivity ranges from 0.1 to 2, while the later vibration slider keeps the default 0
		// to 1.
		CreateOption(title, settingsData.sensitivity, delegate(float x)
		{
			if(settingsData != null)
				settingsData.sensitivity = x;
		}, 0.1f, 2f);
		title = LocalizationSettings.StringDatabase.GetLocalizedString("Settings"
		                                                               , "UI_Settings_LookInvertY");
		CreateOptionBool(title, settingsData.bLookInvertY, delegate(bool x)
		{
			if(settingsData != null)
				settingsData.bLookInvertY = x;
		});
		// The FOV at page build time is captured here so that discard can return the camera to it
		// after live previews.
		float currentFOV = settingsData.fov;
		title = LocalizationSettings.StringDatabase.GetLocalizedString("Settings"
		                                                               , "UI_Settings_Fov");
		// FOV ranges from 30 to 90. The apply callback stores the value, and the discard callback
		// below only sets the camera back to currentFOV.
		UIOptionsMenuSettingSlider fovSlider = CreateOption(title, settingsData.fov, delegate(float x)
		                                                    {
			                                                    if(settingsData != null)
				                                                    settingsData.fov
				                                                                = x;
		                                                    }
		                                                    , 30f, 90f, delegate(float x)
		                                                             {
			                                                             // The controller is looked up again when the
			                                                             // callback runs rather than captured, so it acts on
			                                                             // whatever controller the player has at that time.
			                                                             PlayerController
					                                                             playerController
				                                                             = UnitySingleton
					                                                               <GameInstance>
					                                                               .Instance
					                                                               .GetPlayerController(player);
			                                                             if(playerController)
			                                                             {
				                                                             GameplayCamera
					                                                             playerCamera
					                                                             = playerController
						                                                               .GetGameplayCamera();
				                                                             if(playerCamera)
					                                                             playerCamera
						                                                             .SetFOV(
						                                                                    currentFOV
						                                                                    ,
						                                                                    true);
			                                                             }
		                                                             });
		if(fovSlider)
		{
			// Previews every change live on the player's camera before the value is applied.
			fovSlider.AddOnChangedDelegate(x =>
			                               {
				                               PlayerController playerController
					                               = UnitySingleton<GameInstance>.Instance
					                                                                .GetPlayerController(player);
				                               if(playerController)
				                               {
					                               GameplayCamera playerCamera
						                               = playerController
							                               .GetGameplayCamera();
					                               if(playerCamera)
						                               playerCamera.SetFOV(x, true);
				                               }
			                               });
		}
		title = LocalizationSettings.StringDatabase.GetLocalizedString("Settings"
		                                                               ,
		                                                               "UI_Settings_EasyGrabEnabled");
		CreateOptionBool(title, settingsData.bUseEasyGrab, delegate(bool x)
		{
			if(settingsData != null)
				settingsData.bUseEasyGrab = x;
		});
		title = LocalizationSettings.StringDatabase
		                            .GetLocalizedString("Settings"
		                                                , "UI_Settings_ControllerVibration");
		CreateOption(title, settingsData.controllerVibration, delegate(float x)
		{
			if(settingsData != null)
				settingsData.controllerVibration = x;
		});
		title = LocalizationSettings.StringDatabase
		                            .GetLocalizedString("Settings"
		                                                ,
		                                                "UI_Settings_LockMinimapRotation");
		CreateOptionBool(title, settingsData.bLockMinimapRotation, delegate(bool x)
		{
			if(settingsData != null)
				settingsData.bLockMinimapRotation = x;
		});
	}
}
