/*
 * Holds the player's game options (volumes, input, display toggles, splitscreen, physics
 * precision, language and chunk distance) and applies them to FMOD, Rewired and Unity Localization
 * after loading. PostLoad first resets everything to defaults when the saved version is older than
 * CurrentVersion. It then sends each volume to its FMOD bus or VCA, sets up player one's gamepad
 * and selects the locale. The public SetVolume(string, float) only records values, plus the master
 * parameter. Bus and VCA volumes are applied by PostLoad.
 */
using FMODUnity;
using Rewired;
using System;
using UnityEngine;
using UnityEngine.Localization.Settings;

[Serializable]
public class SaveOptionsData : ISaveGame
{
    /// <summary>
    /// PostLoad replaces a save with a lower version entirely with defaults. For example, a version
    /// 1 save loads as defaults.
    /// </summary>
    private const int CurrentVersion = 2;
    /// <summary>
    /// Starts at 0, which is below CurrentVersion. Default stamps it with CurrentVersion.
    /// </summary>
    public int version = 0;

    public float MasterVolume = 1;
    public float MusicVolume = 1;
    public float SFXVolume = 1;
    public float EnvironmentalMusic = 1;
    public float PetsVolume = 1;
    public float VehiclesVolume = 1;

    public bool bUsePlayerOneGamepad = true;
    public bool bOnlyFriends = false;
    public bool bShowDroneCam = true;
    public bool bShowPetNames = true;
    public bool bShowPlayerNames = true;
    public bool bShowInputHints = true;

    public SplitscreenMode splitScreenMode = SplitscreenMode.Horizontal;
    public PhysicsPrecisionMode physicsPrecision = PhysicsPrecisionMode.High;
    public string language;
    public float chunkDistance = 4.0f;

    private void LoadDefaultLanguage()
    {
        WobblyLocaleStartupSelector wobblyLocaleStartupSelector = new WobblyLocaleStartupSelector();
        var startupLocale = wobblyLocaleStartupSelector.GetStartupLocale(LocalizationSettings.AvailableLocales);
        // Leaves language unchanged when the selector finds no startup locale.
        if(startupLocale != null)
        {
            language = startupLocale.Identifier.Code;
        }
    }

    public void Default()
    {
        version = CurrentVersion;

        MasterVolume = 1;
        MusicVolume = 1;
        SFXVolume = 1;
        EnvironmentalMusic = 1;
        PetsVolume = 1;
        VehiclesVolume = 1;

        bUsePlayerOneGamepad = true;
        bOnlyFriends = false;
        bShowDroneCam = true;
        bShowPlayerNames = true;
        bShowInputHints = true;
        splitScreenMode = SplitscreenMode.Horizontal;
        physicsPrecision = PhysicsPrecisionMode.High;
        chunkDistance = 4;
        LoadDefaultLanguage();
    }

    public void PreSave()
    {
    }

    public void PostLoad()
    {
        if (version < CurrentVersion)
        {
            Default();
        }

        // The DynRangeLevel parameter follows the master volume. SetVolume(string, float) sets it
        // in the same way.
        RuntimeManager.StudioSystem.setParameterByName("DynRangeLevel", MasterVolume);

        // Only the master path is a bus. The other paths are VCAs, which are fetched with a
        // different FMOD call.
        SetVolume(MasterVolume, BUS_Master, true);
        SetVolume(MusicVolume, VCA_Music, false);
        SetVolume(SFXVolume, VCA_Sfx, false);
        SetVolume(EnvironmentalMusic, VCA_EnvironmentalMusic, false);
        SetVolume(PetsVolume, VCA_Pets, false);
        SetVolume(VehiclesVolume, VCA_Vehicles, false);
        PostLoad_PlayerOneGamepad();
        LoadLanguage();
    }

    private void LoadLanguage()
    {
        // An empty language falls back to the startup locale. If that also yields nothing, the
        // currently selected locale stays.
        if(string.IsNullOrEmpty(language))
        {
            LoadDefaultLanguage();
        }

        if (!string.IsNullOrEmpty(language))
        {
            var locale = UnityEngine.Localization.Settings.LocalizationSettings.AvailableLocales.GetLocale(language);
            if (locale != null)
                UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale = locale;
        }
    }

    private void PostLoad_PlayerOneGamepad()
    {
        // Skips the gamepad setup while ReInput.players is null.
        if (ReInput.players == null)
        {
            return;
        }

        Player wobblyLifePlayer = ReInput.players.GetPlayer(0);
        if (wobblyLifePlayer != null)
        {
            // With the option off, player one is excluded from auto-assignment and joystick 0 is
            // taken away. With it on, joystick 0 is given back. Auto-assignment then hands out the
            // remaining joysticks.
            wobblyLifePlayer.controllers.excludeFromControllerAutoAssignment = !bUsePlayerOneGamepad;

            if (!bUsePlayerOneGamepad)
            {
                wobblyLifePlayer.controllers.RemoveController(ControllerType.Joystick, 0);
            }
            else
            {
                wobblyLifePlayer.controllers.AddController(ControllerType.Joystick, 0, true);
            }

            ReInput.controllers.AutoAssignJoysticks();
        }
    }

    private void SetVolume(float volume, string path, bool bBus)
    {
        // Exceptions are logged rather than thrown, so one failing path does not stop the
        // remaining volumes being set in PostLoad.
        try
        {
            if (bBus)
            {
                var bus = RuntimeManager.GetBus(path);
                if (bus.isValid()) bus.setVolume(volume);
            }
            else
            {
                var vca = RuntimeManager.GetVCA(path);
                if (vca.isValid()) vca.setVolume(volume);
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.ToString());
        }
    }

    public void SetVolume(string path, float x)
    {
        // path must equal one of the constants below; any other string changes nothing.
        if (path == BUS_Master)
        {
            RuntimeManager.StudioSystem.setParameterByName("DynRangeLevel", x);
            MasterVolume = x;
        }
        else if (path == VCA_Music)
        {
            MusicVolume = x;
        }
        else if (path == VCA_Sfx)
        {
            SFXVolume = x;
        }
        else if (path == VCA_EnvironmentalMusic)
        {
            EnvironmentalMusic = x;
        }
        else if (path == VCA_Pets)
        {
            PetsVolume = x;
        }
        else if (path == VCA_Vehicles)
        {
            VehiclesVolume = x;
        }
    }

    public const string BUS_Master = "bus:/";
    public const string VCA_Music = "vca:/Music";
    public const string VCA_Sfx = "vca:/SFX";
    public const string VCA_EnvironmentalMusic = "vca:/EnvironmentalMusic";
    public const string VCA_Pets = "vca:/Pets";
    public const string VCA_Vehicles = "vca:/Vehicles";

    public bool IsValid()
    {
        return true;
    }
}
