/*
 * Builds the audio options page from volume sliders, one per FMOD bus or VCA path. Each slider
 * starts at the current FMOD volume. As it moves, it writes the new value into the saved options
 * data under its path and sets the volume on the bus or VCA live. The master slider reads the root
 * bus and also drives the global DynRangeLevel parameter.
 */
using FMOD.Studio;
using System;
using UnityEngine;
using UnityEngine.Localization;

public class UIOptionsAudioPage : UIOptionsPage
{
    [SerializeField]
    private LocalizedString masterTitle;
    [SerializeField]
    private LocalizedString musicTitle;
    [SerializeField]
    private LocalizedString environmentalMusicTitle;
    [SerializeField]
    private LocalizedString sfxTitle;
    [SerializeField]
    private LocalizedString petsTitle;
    [SerializeField]
    private LocalizedString vehiclesTitle;

    protected override void CreateOptionsPage_Internal(Rewired.Player player)
    {
        // Create Volume sliders
        var masterVolumeSlider = CreateMusicVolumeSlider(masterTitle.GetLocalizedString(), "bus:/", true);
        // On top of setting the master bus volume, each change to the master slider writes the
        // same value to the global FMOD parameter DynRangeLevel.
        masterVolumeSlider.AddOnChangedDelegate(delegate (float x) {
            FMODUnity.RuntimeManager.StudioSystem.setParameterByName("DynRangeLevel", x);
        });

        var musicVolumeSlider = CreateMusicVolumeSlider(musicTitle.GetLocalizedString(), "vca:/Music", false);
        var dayAmbienceVolumeSlider = CreateMusicVolumeSlider(environmentalMusicTitle.GetLocalizedString(), "vca:/EnvironmentalMusic", false);
        var sfxVolumeSlider = CreateMusicVolumeSlider(sfxTitle.GetLocalizedString(), "vca:/SFX", false);
        var petVolumeSlider = CreateMusicVolumeSlider(petsTitle.GetLocalizedString(), "vca:/Pets", false, true);
        var vehiclesVolumeSlider = CreateMusicVolumeSlider(vehiclesTitle.GetLocalizedString(), "vca:/Vehicles", false, true);
    }

    /// <summary>
    /// bBus chooses the lookup: true reads a Bus and false reads a VCA, and the two branches
    /// otherwise do the same work. The method returns null when the path is not a valid handle or
    /// any call throws, so callers must allow for a missing slider.
    /// </summary>
    private UIOptionsMenuSettingSlider CreateMusicVolumeSlider(string textTitle, string path, bool bBus, bool bTab = false)
    {
        try
        {
            // For some reason the Master is FMOD.Studio.Bus instead of VCA :frown:
            if (bBus == false)
            {
                VCA sfx = FMODUnity.RuntimeManager.GetVCA(path);
                if (sfx.isValid() == true)
                {
                    // Only the first volume value seeds the slider; the final value is not used.
                    sfx.getVolume(out float value, out float finalvalue);
                    // The save callback fetches the options data on every change, so it writes
                    // into whatever data SaveGameManager holds at that moment.
                    var volumeSlider = CreateOption(textTitle, value, delegate (float x) 
                    {
                        SaveOptionsData data = SaveGameManager.Instance.GetOptionsData();
                        if (data != null)
                        {
                            data.SetVolume(path, x);
                        }
                    }
                    , bTab: bTab);

                    if (volumeSlider)
                    {
                        volumeSlider.AddOnChangedDelegate(delegate (float x) 
                        {
                            // The captured handle is checked again on each change, and the volume
                            // is set only while the handle is still valid.
                            if (sfx.isValid() == true)
                            {
                                sfx.setVolume(x);
                            }
                        });
                    }

                    return volumeSlider;
                }
            }
            else
            {
                FMOD.Studio.Bus sfx = FMODUnity.RuntimeManager.GetBus(path);
                if (sfx.isValid() == true)
                {
                    sfx.getVolume(out float value, out float finalvalue);
                    var volumeSlider = CreateOption(textTitle, value, delegate (float x)
                    {
                        SaveOptionsData data = SaveGameManager.Instance.GetOptionsData();
                        if (data != null)
                        {
                            data.SetVolume(path, x);
                        }
                    },
                    bTab: bTab);

                    if (volumeSlider)
                    {
                        volumeSlider.AddOnChangedDelegate(delegate (float x)
                        {
                            if (sfx.isValid() == true)
                            {
                                sfx.setVolume(x);
                            }
                        });
                    }

                    return volumeSlider;
                }
            }
        }
        catch(Exception e)
        {
            // The error is logged rather than rethrown, so one failing path returns null and the
            // remaining sliders are still created.
            Debug.LogError(e.ToString());
        }
        return null;
    }
}
