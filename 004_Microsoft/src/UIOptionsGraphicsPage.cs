/*
 * Builds the graphics settings page from the saved graphics data that SaveGameManager returns. It
 * adds one row per setting through the inherited CreateOption, CreateOptionBool and
 * CreateEnumOption helpers. Each row gets a setter lambda that writes the chosen value back into
 * that same SaveGraphicsData object. List rows map their list position onto an int or enum field,
 * and slider rows map a 0–1 position onto a value range. Brightness and contrast also push live
 * values to the SimpleLUT on every gameplay camera, and the anti-aliasing row shows or hides a
 * nested SMAA quality row through a change delegate.
 */
using DigitalRuby.SimpleLUT;
using Rewired;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SocialPlatforms;

public class UIOptionsGraphicsPage : UIOptionsPage
{
    /// <summary>
    /// Stops before building any row when there is no saved graphics data, because every setter
    /// below writes into that object. The rows are created in the order of the calls that follow.
    /// </summary>
    protected override void CreateOptionsPage_Internal(Player player)
    {
        SaveGraphicsData data = SaveGameManager.Instance.GetGraphicsData();

        if (data == null)
        {
            return;
        }

        CreateFullScreenModeOption();
        CreateResolutionOption();
        CreateGraphicsQualityLevelOption();
        CreateVSync();
        CreateAntiAlisingOption();
        CreateShadows();
        CreateShadowResolution();

        {
            var title = LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_RenderDistance");
            // Render distance is a slider limited to 0.4–1.0 and is stored as given, without the
            // remapping that brightness and contrast use below.
            CreateOption(title, data.renderDistance, (x) => { data.renderDistance = x; }, 0.4f, 1.0f, null, false);
        }

        {
            // Each on/off row reads its flag from the saved data and writes the toggled value
            // straight back into the same field.
            var title = LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_SunFlare");
            CreateOptionBool(title, data.bSunFlare, (x) => { data.bSunFlare = x; });
        }

        {
            var title = LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_Tessellation");
            CreateOptionBool(title, data.bTessellation, (x) => { data.bTessellation = x; });
        }

        CreateRainQuality();

        {
            var title = LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_OcclusionCulling");
            CreateOptionBool(title, data.bOcclusionCulling, (x) => { data.bOcclusionCulling = x; });
        }

        {
            var title = LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_AllowHDR");
            CreateOptionBool(title, data.bAllowHDR, (x) => { data.bAllowHDR = x; });
        }

        LUTOptions(data);
    }

    /// <summary>
    /// Adds the brightness and contrast sliders. Both keep a 0–1 slider position but save a value
    /// in a wider range. Both push the mapped value to every gameplay camera's SimpleLUT and then
    /// call ApplySimpleLUTToUI. This happens once through the callback argument given to
    /// CreateOption and again through AddOnChangedDelegate on the returned row.
    /// </summary>
    private void LUTOptions(SaveGraphicsData data)
    {
        {
            var title = LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_Brightness");
            // Saved brightness lies in -0.8..1.0, and InverseLerp turns it into a slider position.
            // For example, a saved 0 becomes 0.8 / 1.8 ≈ 0.44. The setter maps back, so position
            // 0.5 stores -0.8 + 0.5 × 1.8 = 0.1. InverseLerp clamps, so a saved value outside the
            // range opens at 0 or 1.
            var percentage = Mathf.InverseLerp(-0.8f, 1.0f, data.brightness);
            CreateOption(title, percentage, (x) => { data.brightness = Mathf.Lerp(-0.8f, 1.0f, x); },
                0.0f, 1.0f, (x) =>
                {
                    UnitySingleton<GameplayCameraManager>.Instance.IterateGameplayCameras((camera) =>
                    {
                        // Cameras without a GameplayCameraSimpleLUT are skipped. A camera whose
                        // component has no SimpleLUT still gets ApplySimpleLUTToUI, just without a
                        // new brightness value.
                        GameplayCameraSimpleLUT simpleLUT = camera.GetComponent<GameplayCameraSimpleLUT>();
                        if (simpleLUT)
                        {
                            DigitalRuby.SimpleLUT.SimpleLUT lut = simpleLUT.GetSimpleLUT();
                            if (lut)
                            {
                                lut.Brightness = Mathf.Lerp(-0.8f, 1.0f, x);
                            }
                            simpleLUT.ApplySimpleLUTToUI();
                        }
                    });
                }, false).
                AddOnChangedDelegate((x) =>
                {
                    UnitySingleton<GameplayCameraManager>.Instance.IterateGameplayCameras((camera) =>
                    {
                        GameplayCameraSimpleLUT simpleLUT = camera.GetComponent<GameplayCameraSimpleLUT>();
                        if (simpleLUT)
                        {
                            DigitalRuby.SimpleLUT.SimpleLUT lut = simpleLUT.GetSimpleLUT();
                            if (lut)
                            {
                                lut.Brightness = Mathf.Lerp(-0.8f, 1.0f, x);
                            }
                            simpleLUT.ApplySimpleLUTToUI();
                        }
                    });
                });
        }

        {
            var title = LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_Contrast");
            // Contrast uses the narrower range -0.5..1.0: a saved 0 opens at 0.5 / 1.5 ≈ 0.33, and
            // position 1 stores 1.0. The camera updates mirror the brightness block but set
            // Contrast instead.
            var percentage = Mathf.InverseLerp(-0.5f, 1.0f, data.contrast);
            CreateOption(title, percentage, (x) => { data.contrast = Mathf.Lerp(-0.5f, 1.0f, x); }, 
                0.0f, 1.0f, (x) =>
                {
                    UnitySingleton<GameplayCameraManager>.Instance.IterateGameplayCameras((camera) =>
                    {
                        GameplayCameraSimpleLUT simpleLUT = camera.GetComponent<GameplayCameraSimpleLUT>();
                        if (simpleLUT)
                        {
                            DigitalRuby.SimpleLUT.SimpleLUT lut = simpleLUT.GetSimpleLUT();
                            if (lut)
                            {
                                lut.Contrast = Mathf.Lerp(-0.5f, 1.0f, x);
                            }
                            simpleLUT.ApplySimpleLUTToUI();
                        }                        
                    });
                }, false).
                AddOnChangedDelegate((x) =>
                {
                    UnitySingleton<GameplayCameraManager>.Instance.IterateGameplayCameras((camera) =>
                    {
                        GameplayCameraSimpleLUT simpleLUT = camera.GetComponent<GameplayCameraSimpleLUT>();
                        if (simpleLUT)
                        {
                            DigitalRuby.SimpleLUT.SimpleLUT lut = simpleLUT.GetSimpleLUT();
                            if (lut)
                            {
                                lut.Contrast = Mathf.Lerp(-0.5f, 1.0f, x);
                            }
                            simpleLUT.ApplySimpleLUTToUI();
                        }
                    });
                });
        }
    }

    /// <summary>
    /// Offers three labels in the order off, on, half and stores the chosen list position in vSync
    /// as a plain int. The saved value is therefore 0, 1 or 2, and the labels must keep this order
    /// to read it back correctly.
    /// </summary>
    private UIOptionsMenuSettingSelection CreateVSync()
    {
        var title = LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_VSync");
        SaveGraphicsData data = SaveGameManager.Instance.GetGraphicsData();

        string[] kVsyncStrings =
        {
            LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_VSync_Option_OFF"),
            LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_VSync_Option_ON"),
            LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_VSync_Option_HALF")
        };

        int currentVsyncInt = data.vSync;
        return CreateOption(title, kVsyncStrings, currentVsyncInt, (x) =>
        {
            if (data != null)
            {
                data.vSync = x;
            }
        }, false);
    }

    /// <summary>
    /// Rain quality is an enum row: CreateEnumOption receives the saved value, and the setter
    /// stores the chosen enum back into rainCollisionQuality.
    /// </summary>
    private UIOptionsMenuSettingSelection CreateRainQuality()
    {
        var title = LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_RainQuality");
        SaveGraphicsData data = SaveGameManager.Instance.GetGraphicsData();

        var currentRainQuality = data.rainCollisionQuality;
        return CreateEnumOption(title, currentRainQuality, (x) =>
        {
            if (data != null)
            {
                data.rainCollisionQuality = x;
            }
        });
    }

    /// <summary>
    /// Uses the same enum-row pattern as rain quality, here for the shadows field.
    /// </summary>
    private UIOptionsMenuSettingSelection CreateShadows()
    {
        var title = LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_Shadows");
        SaveGraphicsData data = SaveGameManager.Instance.GetGraphicsData();

        var currentShadow = data.shadows;
        return CreateEnumOption(title, currentShadow, (x) =>
        {
            if (data != null)
            {
                data.shadows = x;
            }
        });
    }

    private UIOptionsMenuSettingSelection CreateShadowResolution()
    {
        var title = LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_ShadowResolution");
        SaveGraphicsData data = SaveGameManager.Instance.GetGraphicsData();

        // Labels come from the ShadowResolution member names in declaration order, each looked up
        // under UI_Graphics_ShadowResolution_Option_<name>. The list position is later cast
        // straight to ShadowResolution, so position and numeric enum value are treated as the
        // same.
        System.Array vals = System.Enum.GetNames(typeof(ShadowResolution));
        string[] kShadowResolutions = new string[vals.Length];
        for (int i = 0; i < vals.Length; ++i)
        {
            kShadowResolutions[i] =
                LocalizationSettings.StringDatabase.GetLocalizedString("Settings", $"UI_Graphics_ShadowResolution_Option_{vals.GetValue(i)}");
        }

        int currentShadowResInt = (int)data.shadowResolution;
        return CreateOption(title, kShadowResolutions, currentShadowResInt, (x) =>
        {
            if (data != null)
            {
                data.shadowResolution = (ShadowResolution)x;
            }
        }, false);
    }

    /// <summary>
    /// Builds one label per quality level defined in Unity's QualitySettings, keyed
    /// UI_QualitySettings_&lt;level name&gt;, and stores the chosen list position as qualityLevel.
    /// </summary>
    private UIOptionsMenuSettingSelection CreateGraphicsQualityLevelOption()
    {
        var title = LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_Quality");
        SaveGraphicsData data = SaveGameManager.Instance.GetGraphicsData();

        string[] vals = QualitySettings.names;
        string[] kGraphicsQualityStrings = new string[vals.Length];
        for (int i = 0; i < kGraphicsQualityStrings.Length; ++i)
        {
            kGraphicsQualityStrings[i] =
                LocalizationSettings.StringDatabase.GetLocalizedString("Settings", $"UI_QualitySettings_{vals[i]}");
        }

        // The saved level is clamped into the list. For example, a saved 7 with six defined levels
        // opens at index 5, and a negative value opens at 0.
        return CreateOption(title, kGraphicsQualityStrings, Mathf.Clamp(data.qualityLevel, 0, vals.Length - 1), (x) =>
        {
            if (data != null)
            {
                data.qualityLevel = x;
            }
        }, false);
    }

    /// <summary>
    /// The five labels must stay in the numeric order of WobblyAntialiasing. The list position is
    /// cast directly to that enum when saved, and the saved enum is cast to an int to pick the
    /// starting label.
    /// </summary>
    private UIOptionsMenuSettingSelection CreateAntiAlisingOption()
    {
        var title = LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_AntiAliasing");
        SaveGraphicsData data = SaveGameManager.Instance.GetGraphicsData();

        // anti aliasing.
        string[] kAntiAliasingStrings =
        {
            LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_AntiAliasing_Option_None"),
            LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_AntiAliasing_Option_FXAA"),
            LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_AntiAliasing_Option_SMAA"),
            LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_AntiAliasing_Option_TAA"),
            LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_AntiAliasing_Option_CTAA"),
        };

        int currentAA = (int)data.antialiasingMode;
        var option = CreateOption(title, kAntiAliasingStrings, currentAA,
            (x) =>
            {
                if (data != null)
                {
                    WobblyAntialiasing antialising = (WobblyAntialiasing)x;
                    data.antialiasingMode = antialising;
                }
            }, false);

        {
            title = LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_SMAAQuality");
            // The SMAA quality row is built right after the anti-aliasing row with bTab set to
            // true, which is forwarded to CreateOption.
            var smaaOption = CreateSMAAQualityOption(title, true);

            // triger deletegates.
            option.AddOnChangedDelegate((x) =>
            {
                // Whenever the anti-aliasing choice changes, SetShow shows the SMAA row only for
                // SMAA and hides it for every other mode.
                WobblyAntialiasing antialising = (WobblyAntialiasing)x;
                // The Unity object test skips the toggle if the SMAA row is missing or destroyed.
                if (smaaOption)
                {
                    smaaOption.SetShow(antialising == WobblyAntialiasing.SubpixelMorphologicalAntialiasing);
                }
            });
        }
        return option;
    }

    /// <summary>
    /// Lists the SMAA quality levels from the post-processing enum's member names, keyed
    /// UI_Graphics_Quality_&lt;name&gt;. It stores the chosen position, cast back to that enum, in
    /// smaaQuality, and forwards bTab to CreateOption as its last argument.
    /// </summary>
    private UIOptionsMenuSettingSelection CreateSMAAQualityOption(string title, bool bTab)
    {
        SaveGraphicsData data = SaveGameManager.Instance.GetGraphicsData();

        System.Array vals1 = System.Enum.GetNames(typeof(SubpixelMorphologicalAntialiasing.Quality));
        string[] kSMAAQualityStrings = new string[vals1.Length];
        for (int i = 0; i < vals1.Length; ++i)
        {
            kSMAAQualityStrings[i] =
                LocalizationSettings.StringDatabase.GetLocalizedString("Settings", $"UI_Graphics_Quality_{vals1.GetValue(i)}");
        }

        int currentSMAA = (int)data.smaaQuality;
        return CreateOption(title, kSMAAQualityStrings, currentSMAA, (x) =>
        {
            if (data != null)
            {
                data.smaaQuality = (SubpixelMorphologicalAntialiasing.Quality)x;
            }
        }, bTab);
    }

    private UIOptionsMenuSettingSelection CreateFullScreenModeOption()
    {
        SaveGraphicsData data = SaveGameManager.Instance.GetGraphicsData();
        var title = LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_WindowMode");

        // full screen mode.
        var option = CreateEnumOption(title, Screen.fullScreenMode, (x) =>
        {
            if (data != null)
            {
                data.fullScreenMode = x;
            }
        });

        return option;
    }

    /// <summary>
    /// Lists each distinct width x height among the display's supported resolutions and picks the
    /// entry matching the current resolution. On apply, it parses the chosen label back into
    /// numbers.
    /// </summary>
    private UIOptionsMenuSettingSelection CreateResolutionOption()
    {
        var title = LocalizationSettings.StringDatabase.GetLocalizedString("Settings", "UI_Graphics_Resolution");
        SaveGraphicsData data = SaveGameManager.Instance.GetGraphicsData();
        Resolution[] resolutions = Screen.resolutions;
        Resolution currentResolution = Screen.currentResolution;

        List<string> resolutionStrings = new List<string>(resolutions.Length);
        int currentResolutionString = -1;
        for (int i = 0; i < resolutions.Length; ++i)
        {
            var res = resolutions[i];

            string resString = $"{res.width.ToString()} x {res.height.ToString()}";
            // Modes that differ only in refresh rate produce the same label, so only the first of
            // them is listed. The current-resolution match is tested only when a new label is
            // added, and it compares the full Resolution.ToString() text of both values rather
            // than just width and height.
            if (!resolutionStrings.Contains(resString))
            {
                resolutionStrings.Add(resString);
                if (res.ToString() == currentResolution.ToString())
                {
                    currentResolutionString = resolutionStrings.Count - 1;
                }
            }
        }

        // When no listed entry matched, the current size is appended as an extra label and
        // selected, so the row always has a valid starting index. For example, a window at 1000 x
        // 700 that is not a supported mode appears last in the list.
        if (currentResolutionString == -1)
        {
            string custom = $"{currentResolution.width.ToString()} x {currentResolution.height.ToString()}";
            resolutionStrings.Add(custom);
            currentResolutionString = resolutionStrings.Count - 1;
        }

        return CreateOption(title, resolutionStrings.ToArray(), currentResolutionString, (x) =>
        {
            string resolution = resolutionStrings[x];

            if (data != null)
            {
                // Splitting "1920 x 1080" on 'x' gives "1920 " and " 1080". Convert.ToInt32
                // accepts the surrounding spaces, so width 1920 and height 1080 are stored.
                string[] strings = resolution.Split('x');
                data.width = System.Convert.ToInt32(strings[0]);
                data.height = System.Convert.ToInt32(strings[1]);
                // The saved refresh rate is the one captured when the page was built, not one tied
                // to the chosen entry.
                data.preferredRefreshRate = currentResolution.refreshRate;
            }
        }, false);
    }
}
