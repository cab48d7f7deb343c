/*
 * Holds display and quality settings, which Default fills from the current screen and quality
 * level. PostLoad is what applies them: it resets outdated data, clamps render distance, and sets
 * resolution, quality level, vsync and shadows on the engine. For this reason the manager calls
 * PostLoad again each time settings are applied.
 */
using UnityEngine;

[System.Serializable]
public class SaveGraphicsData : ISaveGame
{
    /// <summary>
    /// A loaded version below this resets every field to defaults. A file written without the field
    /// loads version 0, because the field has no initializer.
    /// </summary>
    private const int CurrentVersion = 1;

    public UnityEngine.Rendering.PostProcessing.SubpixelMorphologicalAntialiasing.Quality smaaQuality = UnityEngine.Rendering.PostProcessing.SubpixelMorphologicalAntialiasing.Quality.High;

    public int version;

    public int width;
    public int height;
    public int preferredRefreshRate;
    public FullScreenMode fullScreenMode;
    
    public int qualityLevel;

    public WobblyAntialiasing antialiasingMode;

    public int vSync;
    public ShadowQuality shadows;
    public ShadowResolution shadowResolution;

    /// <summary>
    /// A fraction, kept between 0.4 and 1.0 by PostLoad.
    /// </summary>
    public float renderDistance = 0.5f;
    public bool bSunFlare = true;
    public bool bTessellation = true;
    public ParticleSystemCollisionQuality rainCollisionQuality;
    public bool bOcclusionCulling = true;

    public bool bAllowHDR = true;

    public float brightness = 0;
    public float contrast = 0;

    public void Default()
    {
        version = CurrentVersion;

        width = Screen.currentResolution.width;
        height = Screen.currentResolution.height;
        preferredRefreshRate = Screen.currentResolution.refreshRate;
        fullScreenMode = FullScreenMode.FullScreenWindow;

        qualityLevel = QualitySettings.GetQualityLevel();
        
        antialiasingMode = WobblyAntialiasing.CinematicTemporalAntialiasing;

        vSync = QualitySettings.vSyncCount;
        shadows = ShadowQuality.All;
        shadowResolution = ShadowResolution.Medium;

        renderDistance = 0.5f;
        bSunFlare = true;
        bTessellation = true;
        rainCollisionQuality = ParticleSystemCollisionQuality.High;
        bOcclusionCulling = true;

        smaaQuality = UnityEngine.Rendering.PostProcessing.SubpixelMorphologicalAntialiasing.Quality.High;

        bAllowHDR = true;

        brightness = 0.0f;
        contrast = 0.0f;
    }

    public void PreSave()
    {

    }

    public void PostLoad()
    {
        if(version < CurrentVersion)
        {
            Default();
        }

        // For example, 0.2 becomes 0.4 and 1.3 becomes 1.0.
        renderDistance = Mathf.Clamp(renderDistance, 0.4f, 1.0f);

        // Only these values reach the engine here; antialiasing, SMAA, HDR, brightness and the
        // others are left to code that reads this object.
        Screen.SetResolution(width, height, fullScreenMode, preferredRefreshRate);
        QualitySettings.SetQualityLevel(qualityLevel);

        QualitySettings.vSyncCount = vSync;
        QualitySettings.shadows = shadows;
        QualitySettings.shadowResolution = shadowResolution;
    }

    public bool IsValid()
    {
        return true;
    }
}
