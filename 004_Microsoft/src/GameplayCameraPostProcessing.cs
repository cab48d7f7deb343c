/*
 * Each frame, sets the camera's post-process volume profile to the current water's profile if
 * there is one, and otherwise to the default profile. It also keeps the post-process layer in step
 * with the saved antialiasing and SMAA settings, the camera's culling mask and dynamic resolution
 * changes. Awake caches the sibling components and subscribes to culling mask changes. OnEnable
 * then applies the saved settings, which replace the SMAA mode set in Awake. Update reads
 * GameplayCameraWater, so the water state it sees is whatever that component last stored.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

[DisallowMultipleComponent]
[RequireComponent(typeof(PostProcessVolume))]
[RequireComponent(typeof(PostProcessLayer))]
public class GameplayCameraPostProcessing : MonoBehaviour
{
    [SerializeField]
    PostProcessingProfileData defaultProfile;

    [SerializeField]
    PostProcessingProfileData underwaterProfile;

    [SerializeField]
    PostProcessingProfileData toxicWaterProfile;

    PostProcessVolume postProcessVolume;
    PostProcessLayer postProcessLayer;
    GameplayCameraWater gameplayCameraWater;

    GameplayCamera gameplayCamera;

    void Awake()
    {
        postProcessVolume = GetComponent<PostProcessVolume>();
        postProcessLayer = GetComponent<PostProcessLayer>();

        gameplayCameraWater = GetComponent<GameplayCameraWater>();
        gameplayCamera = GetComponent<GameplayCamera>();
        if (gameplayCamera)
        {
            gameplayCamera.onCullingMaskChanged += OnCullingMaskChanged;
        }
        // This is only a starting mode: OnEnable runs after Awake, and its OnApplySettings call
        // overrides it whenever saved graphics data exists.
        SetAntialiasingMode(WobblyAntialiasing.SubpixelMorphologicalAntialiasing);
    }

    void OnEnable()
    {
        // Applied once right away so the current settings take effect without waiting for the next
        // settings event.
        OnApplySettings();
        SaveGameManager.onApplySettings += OnApplySettings;
        
        if (DynamicResolutionManager.Instance)
        {
            DynamicResolutionManager.Instance.onResolutionScaleChanged += OnDynamicResolutionChanged;
        }
    }

    void OnDisable()
    {
        SaveGameManager.onApplySettings -= OnApplySettings;
        
        if (DynamicResolutionManager.InstanceExists)
        {
            DynamicResolutionManager.Instance.onResolutionScaleChanged -= OnDynamicResolutionChanged;
        }
    }

    void Update()
    {
        // With any of these missing, the volume keeps whatever profile and enabled state it
        // already had.
        if (!postProcessVolume || !gameplayCameraWater || !defaultProfile)
        {
            return;
        }

        // While the camera or its Camera is disabled, profile switching pauses.
        if (!gameplayCamera.enabled || !gameplayCamera.GetCamera().enabled)
        {
            return;
        }

        PostProcessProfile newProfile = null;
        // The water profile wins. The default is used when the camera is in no water, the water
        // has no profile data, or that data yields a null profile.
        PostProcessingProfileData profileData = gameplayCameraWater.GetWaterPostProcessing();
        if (profileData)
        {
            newProfile = profileData.GetProfile();
        }
        if (newProfile == null)
        {
            newProfile = defaultProfile.GetProfile();
        }

        // The profile is assigned and the layer's effects marked dirty only when the profile
        // actually changes, not on every frame.
        if (newProfile != postProcessVolume.sharedProfile)
        {
            postProcessVolume.sharedProfile = newProfile;
            postProcessLayer.bEffectsDirty = true;
        }

        // Reached only when even the default profile data returns null; the volume is then
        // switched off rather than left with no profile.
        if (newProfile == null)
        {
            postProcessVolume.enabled = false;
            return;
        }

        postProcessVolume.enabled = true;
    }

    void OnDynamicResolutionChanged(float resoScale)
    {
        if (postProcessLayer)
        {
            // Temporal history built at the old resolution scale is discarded so it is not blended
            // into frames at the new scale.
            postProcessLayer.ResetHistory();
        }
    }

    void OnCullingMaskChanged(GameplayCamera gameplayCamera, int cullingMask)
    {
        if (postProcessLayer)
        {
            // The volume layer mirrors the camera's culling mask, so only volumes on layers this
            // camera renders affect it.
            postProcessLayer.volumeLayer = (LayerMask)cullingMask;
        }
    }

    public void SetPostProcessingEnabled(bool bEnabled)
    {
        if (postProcessLayer)
        {
            postProcessLayer.enabled = bEnabled;
        }
    }

    /// <summary>
    /// CinematicTemporalAntialiasing becomes the layer's TemporalAntialiasing plus the CTAA_PC
    /// component. Any other value is cast by its number, so those values must line up with
    /// PostProcessLayer.Antialiasing.
    /// </summary>
    public void SetAntialiasingMode(WobblyAntialiasing mode)
    {
        PostProcessLayer.Antialiasing newMode = 0;
        bool cinematicTemporalAA = false;
        if (mode == WobblyAntialiasing.CinematicTemporalAntialiasing)
        {
            cinematicTemporalAA = true;
            newMode = PostProcessLayer.Antialiasing.TemporalAntialiasing;
        }
        else
        {
            newMode = (PostProcessLayer.Antialiasing)mode;
        }

        CTAA_PC CTAA = GetComponent<CTAA_PC>();
        if (CTAA)
        {
            // The CTAA_PC component stays off on consoles even when cinematic TAA is requested.
            CTAA.enabled = cinematicTemporalAA && !Application.isConsolePlatform;
        }

        // On consoles the camera always gets a depth texture, whichever mode is chosen.
        if (Application.isConsolePlatform)
        {
            if (gameplayCamera)
            {
                Camera camera = gameplayCamera.GetCamera();
                if (camera)
                {
                    camera.depthTextureMode = DepthTextureMode.Depth;
                }
            }
        }

        if (postProcessLayer)
        {
            postProcessLayer.antialiasingMode = newMode;
        }
    }

    public void SetSMAAQuality(SubpixelMorphologicalAntialiasing.Quality quality)
    {
        if (postProcessLayer)
        {
            postProcessLayer.subpixelMorphologicalAntialiasing.quality = quality;
        }
    }

    void OnApplySettings()
    {
        SaveGraphicsData graphicsData = SaveGameManager.Instance.GetGraphicsData();
        // Without saved graphics data, the current antialiasing and SMAA settings stay as they
        // are.
        if (graphicsData != null)
        {
            SetAntialiasingMode(graphicsData.antialiasingMode);
            SetSMAAQuality(graphicsData.smaaQuality);
        }
    }
}
