/*
 * Models time of day as an angle from 0 to 360 degrees and drives lighting, sky, fog, ambient
 * colour and audio from it. When not connected, or when this instance is the server, Update
 * advances a tick counter and converts it into an angle every other frame. UpdateTimeOfDay then
 * rotates the light, crossfades sun and moon, fires day/night events and blends two of four
 * DayNightSetting presets. Per-local-player light and fog overrides are applied to the shared
 * lights in each gameplay camera's pre-cull and partly undone in post-render. The display string
 * is computed on a worker thread and handed back on the main thread through static fields. The
 * server counts days when the angle passes 270 and broadcasts the number over an RPC.
 */
using FMODUnity;
using HawkNetworking;
using Rewired;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Runs in edit mode too, so every runtime-only step (network, input arrays, audio, camera
/// callbacks, time advance) is guarded by Application.isPlaying.
/// </summary>
[ExecuteInEditMode]
[RequireComponent(typeof(DayNightCycleNetwork))]
public class DayNightCycle : HawkNetworkBehaviour, IProcessSceneChunkObjects
{
    /// <summary>
    /// Property IDs are resolved once so the per-call SetMatrix, SetColor and SetFloat in Lerp
    /// avoid string lookups.
    /// </summary>
    private static readonly int SkyboxTintid = Shader.PropertyToID("_Tint");
    private static readonly int SkyboxLightLocalToWorldMatrix = Shader.PropertyToID("_LightTransformMatrix");
    private static readonly int SkyboxStarsVisibility = Shader.PropertyToID("_StarsVisibility");
    private static readonly int SkyboxFogFill = Shader.PropertyToID("_FogFill");

    public delegate void OnDayNightTimeStringUpdated(string timeString);
    public delegate void OnDayNightTimeUpdated(float timeOfDay);
    public delegate void OnNextDay(int dayNum);

    /// <summary>
    /// Angle that ApplyStartTimeOfDay converts back into the tick counter; SetTimeOfDay overwrites
    /// it at runtime.
    /// </summary>
    [Header("DayNightCycle")]
    [Range(0f, 360f)]
    [Tooltip("0 = Morning, 90 = Midday, 180 = Evening, 270 = Midnight")]

    [SerializeField] private float startTimeOfDay = 90f;
    /// <summary>
    /// Each second adds speed * 0.1 ticks, and 60 ticks equal 90 degrees, so at speed 1 a full
    /// 360-degree cycle takes 240 ticks, which is 2400 seconds.
    /// </summary>
    [Range(0, 100f)]
    [SerializeField] private float speed = 1f;

    [Header("Settings")]
    [SerializeField] private float cameraShadowCullingDistance = 300f;

    [Header("FMOD")]
    [ParamRef][SerializeField] private string dayNightParameter = "DayNightCycle";

    public HawkAction onNight = new HawkAction();
    public HawkAction onDay = new HawkAction();

    public OnDayNightTimeUpdated onDayNightTimeUpdated;
    public OnDayNightTimeStringUpdated onDayNightTimeStringUpdated;
    public OnNextDay onNextDay;

    /// <summary>
    /// A fog end distance below this halves the default light intensities in UpdateTimeOfDay, and
    /// at or below it OnCameraPreCull keeps shadows only for indoor cameras.
    /// </summary>
    public const float ShadowFogMin = 500f;
    /// <summary>
    /// Fog end distances from 200 to 2000 map linearly onto a skybox fog fill from 1 down to 0 in
    /// Lerp.
    /// </summary>
    private const float FogFillMin = 200f;
    private const float FogFillMax = FogFillMin + 1800f;
    /// <summary>
    /// Id returned by RegisterRPC; it must be assigned before ServerTriggerNextDay can send.
    /// </summary>
    private byte RPC_CLIENT_ON_NEXT_DAY;

    [SerializeField] private Transform lightTransform;
    [SerializeField] private Light sunLight;
    [SerializeField] private Light moonLight;
    [SerializeField] private LensFlare sunFlare;
    [SerializeField] private Material skyBoxMaterialShared;
    [SerializeField] private DayNightSetting morningSettings;
    [SerializeField] private DayNightSetting middaySettings;
    [SerializeField] private DayNightSetting eveningSettings;
    [SerializeField] private DayNightSetting midnightSettings;

    private PlayerAmbientManager ambientManager;
    private Material skyBoxMaterial;

    /// <summary>
    /// Raw accumulator; the angle is tick / 60 * 90, and the tick is reset to 0 once the angle
    /// reaches 360.
    /// </summary>
    private float timeTickTok;
    /// <summary>
    /// Degrees, also used directly as the light transform's X rotation.
    /// </summary>
    private float timeOfDay;
    private int dayNum;
    private bool bisDayTime;
    private float starVisibility;
    private float sunLightIntensityDefault;
    private float moonLightIntensityDefault;
    private float sunShadowStrengthDefault;
    private float moonShadowStrengthDefault;
    private float currentSunLightIntensity;
    private float currentMoonLightIntensity;

    private string timeString;
    private float sunFlareMaxBrightness;
    private Color currentSkyboxTint;

    /// <summary>
    /// Per-local-player state indexed by GetLocalPlayerid, sized to the Rewired player count in
    /// Awake only in play mode, so it stays null in the editor.
    /// </summary>
    private float[] playersShadowStrength_Sun;
    private float[] playersShadowStrength_Moon;
    private bool[] bPlayersShowLight;
    private float[] playersLightIntensity_Sun;
    private float[] playersLightIntensity_Moon;
    private bool[] bPlayerOverrideFogColor;
    private Color[] playerOverrideFogColor;
    private Color[] playerCurrentFogColor;
    private Light[] playersOverrideLight;

    /// <summary>
    /// When enabled, Lerp mixes this colour 50/50 into the preset fog colour.
    /// </summary>
    private Color fogBlendColor;
    private bool bUseFogBlendColor;

    private SaveWorldDataScene saveWorldScene;

    private HawkNetworkManager networkManager;

    private bool bMoonLightExists;
    private bool bSunLightExists;

    /// <summary>
    /// Latch so the day counter advances once per pass above 270; it is cleared once the angle is
    /// below 270 again.
    /// </summary>
    private bool bNextDaySent;
    private bool bSunFlareEnabled = true;

    /// <summary>
    /// Shared fog colour saved before a camera's per-player override, so post-render can restore
    /// it.
    /// </summary>
    private Color currentFrameFog;

    /// <summary>
    /// Static because the worker-thread job cannot touch the instance; the flag allows one job in
    /// flight, and later requests are dropped until the main-thread callback clears it.
    /// </summary>
    private static bool bUpdatingTimeString = false;
    /// <summary>
    /// Delegates are created once so each request does not allocate a new one.
    /// </summary>
    private static System.Action threadUpdateTimeString = new System.Action(StaticThreadUpdateTime);
    private static System.Action mainUpdatedTimeString = new System.Action(StaticMainUpdatedTime);
    private static string threadTimeString;
    private static float threadTimeOfDay;

    /// <summary>
    /// Reads only the cached field, so it is false until the Instance getter has located an object.
    /// </summary>
    public static bool InstanceExists => instance;

    private static DayNightCycle instance;
    public static DayNightCycle Instance
    {
        get
        {
            if (!instance)
            {
                // Lazy lookup, cached; the Unity null check repeats the search after the cached
                // object is destroyed.
                instance = FindObjectOfType<DayNightCycle>();
            }
            return instance;
        }
    }

    protected override void Awake()
    {
        base.Awake();

        // Per-instance copy so the SetColor, SetFloat and SetMatrix calls do not change the shared
        // asset.
        skyBoxMaterial = new Material(skyBoxMaterialShared);
        // Existence is cached as bools for the per-frame paths; OnValidate refreshes them when
        // references change in the inspector.
        bMoonLightExists = moonLight;
        bSunLightExists = sunLight;

        if (Application.isPlaying)
        {
            networkManager = HawkNetworkManager.DefaultInstance;

            playersShadowStrength_Sun = new float[ReInput.players.playerCount];
            playersShadowStrength_Moon = new float[ReInput.players.playerCount];
            bPlayersShowLight = new bool[ReInput.players.playerCount];
            playersLightIntensity_Sun = new float[ReInput.players.playerCount];
            playersLightIntensity_Moon = new float[ReInput.players.playerCount];
            playersOverrideLight = new Light[ReInput.players.playerCount];

            bPlayerOverrideFogColor = new bool[ReInput.players.playerCount];
            playerOverrideFogColor = new Color[ReInput.players.playerCount];
            playerCurrentFogColor = new Color[ReInput.players.playerCount];

            // Every player starts with the sun and moon visible.
            for (int a = 0; a < bPlayersShowLight.Length; a++)
            {
                bPlayersShowLight[a] = true;
            }
        }

        if (sunFlare)
        {
            sunFlareMaxBrightness = sunFlare.brightness;
        }

        if (sunLight)
        {
            sunShadowStrengthDefault = sunLight.shadowStrength;
        }

        if (moonLight)
        {
            moonShadowStrengthDefault = moonLight.shadowStrength;
        }

        // Runs before the light defaults and ambientManager are set, so this first UpdateTimeOfDay
        // restores zero intensities and writes ambient straight to RenderSettings.
        ApplyStartTimeOfDay();

        RenderSettings.skybox = skyBoxMaterial;

        if (Application.isPlaying)
        {
            ambientManager = UnitySingleton<PlayerAmbientManager>.Instance;
        }

        if (sunLight)
        {
            // Placeholder only; UpdateTimeOfDay recomputes both defaults from fog distance on
            // every call.
            sunLightIntensityDefault = 1f;
            currentSunLightIntensity = sunLight.intensity;
        }

        if (moonLight)
        {
            moonLightIntensityDefault = 1f;
            currentMoonLightIntensity = moonLight.intensity;
        }

        // Computed synchronously so GetTimeString has a value before the first threaded result
        // arrives.
        timeString = CalculateTimeString(timeOfDay);

        InitializeShadowCulling();
    }

    protected override void OnValidate()
    {
        base.OnValidate();

        bMoonLightExists = moonLight;
        bSunLightExists = sunLight;
    }

    private void OnEnable()
    {
        if (Application.isPlaying)
        {
            // Applies the current graphics settings at once, then subscribes for later changes.
            OnApplySettings();

            SaveGameManager.onApplySettings += OnApplySettings;

            // Camera callbacks are hooked only if the camera manager exists at enable time;
            // without them no per-player overrides are applied.
            if (UnitySingleton<GameplayCameraManager>.Instance)
            {
                UnitySingleton<GameplayCameraManager>.Instance.onCameraPreCull.AddCallback(OnCameraPreCull);
                UnitySingleton<GameplayCameraManager>.Instance.onCameraPostRender.AddCallback(OnCameraPostRender);
            }
        }
    }

    private void OnDisable()
    {
        if (Application.isPlaying)
        {
            SaveGameManager.onApplySettings -= OnApplySettings;

            if (UnitySingleton<GameplayCameraManager>.InstanceExists)
            {
                UnitySingleton<GameplayCameraManager>.Instance.onCameraPreCull.RemoveCallback(OnCameraPreCull);
                UnitySingleton<GameplayCameraManager>.Instance.onCameraPostRender.RemoveCallback(OnCameraPostRender);
            }
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (Application.isPlaying)
        {
            // Destroys the runtime sky copy; edit mode needs DestroyImmediate because Destroy is
            // only allowed in play mode.
            if (skyBoxMaterial)
            {
                Destroy(skyBoxMaterial);
            }
        }
        else
        {
            if (skyBoxMaterial)
            {
                DestroyImmediate(skyBoxMaterial);
            }
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ON_NEXT_DAY = networkObject.RegisterRPC(ClientOnNextDay);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Only the server restores saved time. The world data entry is kept in saveWorldScene, so
        // every later UpdateTimeOfDay writes the current angle back into it.
        if (networkObject.IsServer())
        {
            SaveSlotInfoData saveData = SaveGameManager.Instance.GetActiveSlotData();

            if (saveData != null && saveData.worldData != null)
            {
                LoadScene loadScene = UnitySingleton<GameInstance>.Instance.GetActiveLoadScene();

                if (loadScene != LoadScene.Invaild)
                {
                    if (saveData.worldData.GetOrAddWorldData(loadScene, out saveWorldScene))
                    {
                        SetTimeOfDay(saveWorldScene.timeOfDay);
                    }
                }
            }
        }
    }

    private void InitializeShadowCulling()
    {
    }

    private void Update()
    {
        // Connected clients return here and never advance time. Offline play and the editor
        // continue, and the isPlaying check comes first so the unassigned networkManager is not
        // used in edit mode.
        if (Application.isPlaying && networkManager.IsConnected())
        {
            if (networkObject == null || !networkObject.IsServer())
            {
                return;
            }
        }

        if (Application.isPlaying)
        {
            // In edit mode the tick is frozen, and time changes only through ApplyStartTimeOfDay
            // or SetTimeOfDay.
            timeTickTok += (speed * Time.deltaTime) * 0.1f;
        }

        // The angle is recomputed only on even frames; for example, tick 80 gives 80 / 60 * 90 =
        // 120 degrees.
        if (Time.frameCount % 2 == 0)
        {
            float timeOfDay = ((timeTickTok / 60f) * 90f);
            UpdateTimeOfDay(timeOfDay);
        }

        // Reads the field set by UpdateTimeOfDay. Once it reaches 360 the tick restarts at 0, so
        // the next even frame begins a new cycle near 0.
        if (timeOfDay >= 360f)
        {
            timeTickTok = 0f;
        }

        // For example, a move from 269.9 to 270.1 sends once, and the latch holds through 360
        // until the wrap brings the angle back under 270.
        if (timeOfDay >= 270f)
        {
            if (!bNextDaySent)
            {
                bNextDaySent = true;
                ServerTriggerNextDay();
            }
        }
        else
        {
            bNextDaySent = false;
        }
    }

    /// <summary>
    /// Does nothing offline or on clients. The server increments its own count and sends it as a
    /// uint, which ClientOnNextDay reads back.
    /// </summary>
    private void ServerTriggerNextDay()
    {
        if (networkObject != null && networkObject.IsServer())
        {
            dayNum++;
            networkObject.SendRPC(RPC_CLIENT_ON_NEXT_DAY, RPCRecievers.All, (uint)dayNum);
        }
    }

    private void OnUpdateTimeOfDayStringCompleted(string timeString)
    {
        this.timeString = timeString;
    }

    /// <summary>
    /// Remembers the flare setting so Lerp, which toggles the flare by sun height, keeps it off
    /// when the player disabled it.
    /// </summary>
    private void OnApplySettings()
    {
        if (!SaveGameManager.Instance)
        {
            return;
        }

        SaveGraphicsData graphicsData = SaveGameManager.Instance.GetGraphicsData();

        if (graphicsData != null)
        {
            if (sunFlare)
            {
                bSunFlareEnabled = graphicsData.bSunFlare;
                sunFlare.enabled = graphicsData.bSunFlare;
            }
        }
    }

    public void SetSpeed(float speed)
    {
        this.speed = speed;
    }

    /// <summary>
    /// Passing false for bSetLighTransform lets a caller update lighting without rotating the light
    /// transform.
    /// </summary>
    public void UpdateTimeOfDay(float timeOfDay, bool bSetLighTransform = true)
    {
        // Compared before assignment, so a string job starts only when the angle actually changes.
        bool bUpdateTimeString = timeOfDay != this.timeOfDay;
        this.timeOfDay = timeOfDay;
        
        if (saveWorldScene != null)
        {
            saveWorldScene.timeOfDay = timeOfDay;
        }

        if (bUpdateTimeString)
        {
            UpdateTimeString(timeOfDay);
        }

        onDayNightTimeUpdated?.Invoke(timeOfDay);
        // Passes the last completed string; the string for this angle arrives later from the
        // worker thread.
        onDayNightTimeStringUpdated?.Invoke(timeString);

        Vector3 localEulerAngles = new Vector3(timeOfDay, 0f, 0f);

        if (bSetLighTransform && lightTransform != null)
        {
            lightTransform.transform.localEulerAngles = localEulerAngles;
        }

        // The range from 0 to 180 inclusive counts as day. bisDayTime starts false, so the first
        // call fires OnDay for a day angle but nothing for a night angle.
        bool bNextIsDayTime = timeOfDay >= 0f && timeOfDay <= 180f;

        if (bisDayTime != bNextIsDayTime)
        {
            bisDayTime = bNextIsDayTime;

            if (bisDayTime)
            {
                OnDay();
            }
            else
            {
                OnNight();
            }
        }

        // For example, a fog end of 400 gives both lights a target of 0.5, and 600 gives 1.
        sunLightIntensityDefault = moonLightIntensityDefault = RenderSettings.fogEndDistance < ShadowFogMin ? 0.5f : 1f;

        // Restores the intensities tracked here, because OnCameraPreCull overwrote the lights for
        // each camera. Each call moves them 10 * deltaTime of the way to the target; at a
        // deltaTime of 0.016, a moon at 1 drops to 0.84.
        if (bMoonLightExists && bSunLightExists)
        {
            moonLight.intensity = currentMoonLightIntensity;
            sunLight.intensity = currentSunLightIntensity;

            if (bNextIsDayTime)
            {
                moonLight.intensity = Mathf.Lerp(moonLight.intensity, 0f, Time.deltaTime * 10f);
                sunLight.intensity = Mathf.Lerp(sunLight.intensity, sunLightIntensityDefault, Time.deltaTime * 10f);
                sunLight.enabled = true;
                // During play the outgoing light stays enabled only while it fades above 0.01; in
                // the editor it switches off at once.
                moonLight.enabled = Application.isPlaying && moonLight.intensity >= 0.01f;
            }
            else
            {
                moonLight.intensity = Mathf.Lerp(moonLight.intensity, moonLightIntensityDefault, Time.deltaTime * 10f);
                sunLight.intensity = Mathf.Lerp(sunLight.intensity, 0f, Time.deltaTime * 10f);
                moonLight.enabled = true;
                sunLight.enabled = Application.isPlaying && sunLight.intensity >= 0.01f;
            }

            currentMoonLightIntensity = moonLight.intensity;
            currentSunLightIntensity = sunLight.intensity;
        }

        // Each quarter blends its preset toward the next. For example, 45 degrees gives 1 - 45/90
        // = 0.5 between morning and midday. Angles above 360 match no branch and leave the sky
        // unchanged.
        if (IsMorning())
        {
            float morningProgress = 1f - (90f - timeOfDay) / 90f;

            Lerp(morningSettings, middaySettings, morningProgress);
        }
        else if (IsMidday())
        {
            float middayProgress = 1f - (180f - timeOfDay) / 90f;

            Lerp(middaySettings, eveningSettings, middayProgress);
        }
        else if (IsEvening())
        {
            float eveningProgress = 1f - (270f - timeOfDay) / 90f;

            Lerp(eveningSettings, midnightSettings, eveningProgress);
        }
        else if (IsMidnight())
        {
            float midnightProgress = 1f - (360f - timeOfDay) / 90f;

            Lerp(midnightSettings, morningSettings, midnightProgress);
        }
    }

    /// <summary>
    /// Runs before each gameplay camera renders and writes that local player's smoothed light,
    /// shadow and fog values into the shared lights and RenderSettings. Post-render restores the
    /// fog and turns off the override light, while UpdateTimeOfDay restores light intensities on
    /// its next call.
    /// </summary>
    private void OnCameraPreCull(GameplayCamera gameplayCamera)
    {
        currentFrameFog = RenderSettings.fogColor;

        PlayerController playerController = gameplayCamera.GetPlayerController();

        if (playerController != null)
        {
            GameplayCameraIndoorOutdoor gameplayCameraIndoorOutdoor = gameplayCamera.GetGameplayCameraIndoorOutdoor();

            if (gameplayCameraIndoorOutdoor != null)
            {
                int id = playerController.GetLocalPlayerid();

                // When fog ends at or before 500, shadows fade out unless the camera is indoors;
                // the sun and moon follow the same rule.
                bool bNoFogEnabled = RenderSettings.fogEndDistance <= ShadowFogMin;

                bool bIndoors = gameplayCameraIndoorOutdoor.IsIndoors();
                bool bSunShadows = !bNoFogEnabled || bIndoors;
                bool bMoonShadows = !bNoFogEnabled || bIndoors;
                bool bShowLight = bPlayersShowLight[id];

                Light overrideLight = playersOverrideLight[id];
                bool bHasOverrideLight = overrideLight;

                Color currentFogColor = playerCurrentFogColor[id];
                Color newFogColor = bPlayerOverrideFogColor[id] == true ? playerOverrideFogColor[id] : currentFrameFog;
                // The per-player fog eases at 10 * deltaTime toward the override colour, or toward
                // this frame's shared fog when there is no override.
                playerCurrentFogColor[id] = currentFogColor = Color.Lerp(currentFogColor, newFogColor, Time.deltaTime * 10);

                RenderSettings.fogColor = currentFogColor;

                // When lights are hidden or an override light is set, both fade to 0 and the
                // override light takes the complement of the stronger one. For example, sun 0.3
                // and moon 0.1 give an override intensity of 0.7.
                if (bShowLight && !bHasOverrideLight)
                {
                    playersLightIntensity_Sun[id] = Mathf.Lerp(playersLightIntensity_Sun[id], currentSunLightIntensity, Time.deltaTime * 2);
                    playersLightIntensity_Moon[id] = Mathf.Lerp(playersLightIntensity_Moon[id], currentMoonLightIntensity, Time.deltaTime * 2);
                }
                else
                {
                    playersLightIntensity_Sun[id] = Mathf.Lerp(playersLightIntensity_Sun[id], 0f, Time.deltaTime * 2);
                    playersLightIntensity_Moon[id] = Mathf.Lerp(playersLightIntensity_Moon[id], 0f, Time.deltaTime * 2);

                    float highestLightIntensity = playersLightIntensity_Moon[id];
                    if (highestLightIntensity < playersLightIntensity_Sun[id])
                    {
                        highestLightIntensity = playersLightIntensity_Sun[id];
                    }

                    if (bHasOverrideLight)
                    {
                        overrideLight.intensity = 1f - highestLightIntensity;
                        overrideLight.enabled = true;
                    }
                }

                if (bSunShadows)
                {
                    playersShadowStrength_Sun[id] = Mathf.Lerp(playersShadowStrength_Sun[id], sunShadowStrengthDefault, Time.deltaTime * 2);
                }
                else
                {
                    playersShadowStrength_Sun[id] = Mathf.Lerp(playersShadowStrength_Sun[id], 0f, Time.deltaTime * 2);
                }

                if (bMoonShadows)
                {
                    playersShadowStrength_Moon[id] = Mathf.Lerp(playersShadowStrength_Moon[id], moonShadowStrengthDefault, Time.deltaTime * 2);
                }
                else
                {
                    playersShadowStrength_Moon[id] = Mathf.Lerp(playersShadowStrength_Moon[id], 0f, Time.deltaTime * 2);
                }

                // These writes replace the values UpdateTimeOfDay set, for this camera only.
                if (bMoonLightExists)
                {
                    moonLight.shadowStrength = playersShadowStrength_Moon[id];
                    moonLight.intensity = playersLightIntensity_Moon[id];
                    moonLight.enabled = moonLight.intensity >= 0.01f;
                }

                if (bSunLightExists)
                {
                    sunLight.shadowStrength = playersShadowStrength_Sun[id];
                    sunLight.intensity = playersLightIntensity_Sun[id];
                    sunLight.enabled = sunLight.intensity >= 0.01f;
                }
            }
        }
    }

    private void OnCameraPostRender(GameplayCamera gameplayCamera)
    {
        // Restores the shared fog saved in pre-cull so the next camera and Lerp start from the
        // frame's colour.
        RenderSettings.fogColor = currentFrameFog;
        PlayerController ownerPlayerController = gameplayCamera.GetPlayerController();

        if (ownerPlayerController == null)
        {
            return;
        }

        int id = ownerPlayerController.GetLocalPlayerid();
        Light overrideLight = playersOverrideLight[id];

        // Turned off after rendering so the override light shows only in its owner's view.
        if (overrideLight)
        {
            overrideLight.enabled = false;
        }
    }

    private void OnDay()
    {
        if (Application.isPlaying)
        {
            // The FMOD parameter is 0 for day and 1 for night; edit mode skips audio and events.
            RuntimeManager.StudioSystem.setParameterByName(dayNightParameter, 0f);
            onDay?.Invoke();
        }
    }

    private void OnNight()
    {
        if (Application.isPlaying)
        {
            RuntimeManager.StudioSystem.setParameterByName(dayNightParameter, 1f);
            onNight?.Invoke();
        }
    }

    /// <summary>
    /// Star visibility eases toward 0 by day and 1 by night at a deltaTime rate, whatever the blend
    /// progress. The from preset's lightCurve, if any, reshapes progress before every colour blend.
    /// </summary>
    private void Lerp(DayNightSetting from, DayNightSetting to, float progress)
    {
        Material material = skyBoxMaterial;

        if (IsDayFast())
        {
            starVisibility = Mathf.Lerp(starVisibility, 0f, Time.deltaTime);
        }
        else
        {
            starVisibility = Mathf.Lerp(starVisibility, 1f, Time.deltaTime);
        }

        if (from.lightCurve != null)
        {
            progress = from.lightCurve.Evaluate(progress);
        }

        currentSkyboxTint = Color.Lerp(from.skyboxTint, to.skyboxTint, progress);
        currentSkyboxTint.a = 1f;
        // The skybox receives the inverse of the light's local-to-world matrix.
        material.SetMatrix(SkyboxLightLocalToWorldMatrix, lightTransform.transform.localToWorldMatrix.inverse);
        material.SetColor(SkyboxTintid, currentSkyboxTint);
        material.SetFloat(SkyboxStarsVisibility, starVisibility);

        float realFogFill;
        // For example, a fog end of 1100 gives 1 - 900/1800 = 0.5. Below 200 the fill is 1, and at
        // 2000 or more it is 0.
        if (RenderSettings.fogEndDistance >= FogFillMin)
        {
            float fogEndDistanceClamped = Mathf.Clamp(RenderSettings.fogEndDistance, 0f, FogFillMax);
            realFogFill = 1f - (fogEndDistanceClamped - FogFillMin) / (FogFillMax - FogFillMin);
        }
        else
        {
            realFogFill = 1f;
        }
        
        material.SetFloat(SkyboxFogFill, realFogFill);
        
        Color fogColor = Color.Lerp(from.fogColour, to.fogColour, progress);

        if(bUseFogBlendColor)
        {
            fogColor = Color.Lerp(fogColor, fogBlendColor, 0.5f);
        }

        // Fog eases toward the target at 2 * deltaTime instead of jumping, and OnCameraPreCull
        // later reads this as the frame fog.
        Color realFogColor = Color.Lerp(RenderSettings.fogColor, fogColor, Time.deltaTime * 2f);
        RenderSettings.fogColor = realFogColor;

        Color ambientLightColor = Color.Lerp(from.ambientLight, to.ambientLight, progress);

        if (Application.isPlaying)
        {
            if (sunFlare != null)
            {
                // The flare dims as fog fill rises and takes the fog colour. When enabled in
                // settings, it shows only while the light's reverse forward has an up dot product
                // of at least -0.1, that is, near or above the horizon.
                sunFlare.brightness = (1f - realFogFill) * sunFlareMaxBrightness;
                sunFlare.color = realFogColor;
                    
                if (bSunFlareEnabled)
                {
                    float dot = Vector3.Dot(Vector3.up, -lightTransform.transform.forward);
                    sunFlare.enabled = dot >= -0.1f;
                }
                else
                {
                    sunFlare.enabled = false;
                }
            }
        }

        // Ambient goes through the player ambient manager when one exists, otherwise straight to
        // RenderSettings.
        if (ambientManager)
        {
            ambientManager.SetDefault(ambientLightColor);
        }
        else
        {
            RenderSettings.ambientSkyColor = ambientLightColor;
        }
    }

    /// <summary>
    /// Captures the angle in a static field and starts one worker job. Calls made while a job is
    /// pending are dropped, so a fast-changing angle yields the string of the earliest queued
    /// value.
    /// </summary>
    private static void UpdateTimeString(float timeOfDay)
    {
        if (bUpdatingTimeString)
        {
            return;
        }

        bUpdatingTimeString = true;
        threadTimeOfDay = timeOfDay;

        ThreadManager.Run(threadUpdateTimeString);
    }

    private static void StaticThreadUpdateTime()
    {
        threadTimeString = CalculateTimeString(threadTimeOfDay);

        // Hands the result back to the main thread, because instance fields and Unity objects are
        // touched there.
        MainThreadManager.Run(
            mainUpdatedTimeString,
            UpdateMode.Update, false);
    }

    private static void StaticMainUpdatedTime()
    {
        DayNightCycle instance = DayNightCycle.instance;
        // Cleared before delivery so a new job can start even when no instance is cached.
        bUpdatingTimeString = false;

        if(instance)
        {
            instance.OnUpdateTimeOfDayStringCompleted(threadTimeString);
        }
    }

    /// <summary>
    /// Maps the quarters onto clock time: 0 to 90 becomes 6 to 12 am (exactly 90 reads pm), 90 to
    /// 180 becomes 12 to 6 pm, 180 to 270 becomes 6 to 12 pm, and 270 to 360 becomes 12 to 6 am.
    /// </summary>
    public static string CalculateTimeString(float timeOfDay)
    {
        float hour = 0f;
        bool bAm = true;

        if (timeOfDay >= 0f && timeOfDay <= 90f)
        {
            float morningProgress = 1f - (90f - timeOfDay) / 90f;

            hour = Mathf.Lerp(6f, 12f, morningProgress);
            
            if(morningProgress >= 1f)
            {
                bAm = false;
            }
        }
        else if (timeOfDay >= 90f && timeOfDay <= 180f)
        {
            float middayProgress = 1f - (180f - timeOfDay) / 90f;

            // The first hour of the quarter is shown as 12 to 13 so the clock reads 12:xx before
            // switching to 1 to 6. For example, 100 degrees gives inProgress 0.667 and hour
            // 12.667, while 135 degrees gives inProgress 3 and hour 3.
            float inProgress = Mathf.Lerp(0f, 6f, middayProgress);

            if (inProgress < 1f)
            {
                hour = Mathf.Lerp(12f, 13f, inProgress / 1f);
            }
            else
            {
                hour = Mathf.Lerp(0f, 6f, inProgress / 6f);
            }
            bAm = false;
        }
        else if (timeOfDay >= 180f && timeOfDay <= 270f)
        {
            float eveningProgress = 1f - (270f - timeOfDay) / 90f;

            hour = Mathf.Lerp(6f, 12f, eveningProgress);
            bAm = false;
        }
        else if (timeOfDay >= 270f && timeOfDay <= 360f)
        {
            float midnightProgress = 1f - (360f - timeOfDay) / 90f;

            float inProgress = Mathf.Lerp(0f, 6f, midnightProgress);

            if (inProgress < 1f)
            {
                hour = Mathf.Lerp(12f, 13f, inProgress / 1f);
            }
            else
            {
                hour = Mathf.Lerp(0f, 6f, inProgress / 6f);
            }
        }

        int hourInt = (int)Mathf.Floor(hour);
        // The fractional hour times 59 gives minutes from 0 to 59; for example, 12.667 gives about
        // 39 minutes.
        float minutes = ((hour - hourInt) % 60) * 59f;

        // Formats the hour with G2 and the minutes with two digits, then appends am or pm; for
        // example, 45 degrees gives "9:00am".
        return string.Format("{0:G2}:{1:00}" + (bAm ? "am" : "pm"), hourInt, minutes);
    }

    public void ApplyStartTimeOfDay()
    {
        // Inverse of Update's tick-to-angle conversion, so the clock continues from here; for
        // example, 90 degrees gives tick 60.
        timeTickTok = (startTimeOfDay / 90f) * 60f;

        float timeOfDay = ((timeTickTok / 60f) * 90f);
        UpdateTimeOfDay(timeOfDay);
    }

    private void ClientOnNextDay(HawkNetReader reader, HawkRPCInfo info)
    {
        // Raises onNextDay with the sent number on each receiver without changing the local dayNum
        // field.
        int dayNum = (int)reader.ReadUInt32();
        onNextDay?.Invoke(dayNum);
    }

    public void SetLightsEnabled(bool bEnabled)
    {
        if (sunLight)
        {
            sunLight.enabled = bEnabled;
        }
        if (moonLight)
        {
            moonLight.enabled = bEnabled;
        }
    }

    public Color GetCurrentSkyBoxTint()
    {
        return currentSkyboxTint;
    }

    public void SetMorning()
    {
        SetTimeOfDay(0f);
        ApplyStartTimeOfDay();
    }

    public void SetMidday()
    {
        SetTimeOfDay(90f);
        ApplyStartTimeOfDay();
    }

    public void SetEvening()
    {
        SetTimeOfDay(180f);
        ApplyStartTimeOfDay();
    }

    public void SetMidnight()
    {
        SetTimeOfDay(270f);
        ApplyStartTimeOfDay();
    }

    /// <summary>
    /// When the current angle is below 270, a jump to 270 or later, or a jump backwards past
    /// midnight, counts as a new day. For example, 200 to 100 sends once and clears the latch,
    /// while 200 to 300 sends once and sets the latch so Update does not send again.
    /// </summary>
    public void SetTimeOfDay(float newTime)
    {
        if (timeOfDay < 270f)
        {
            if (newTime >= 270f || newTime < timeOfDay)
            {
                ServerTriggerNextDay();
                bNextDaySent = newTime >= 270f;
            }
        }

        // Stored as the start angle so ApplyStartTimeOfDay rebuilds the tick counter from it.
        startTimeOfDay = newTime;
        ApplyStartTimeOfDay();
    }

    public void SetUseOverrideFogColor(PlayerController playerController, bool bUseOverrideFogColor)
    {
        bPlayerOverrideFogColor[playerController.GetLocalPlayerid()] = bUseOverrideFogColor;
    }

    public void SetOverrideFogColor(PlayerController playerController, Color overrideFogColor)
    {
        playerOverrideFogColor[playerController.GetLocalPlayerid()] = overrideFogColor;
    }

    public void Show(PlayerController playerController)
    {
        int id = playerController.GetLocalPlayerid();
        bPlayersShowLight[id] = true;
    }

    public void Hide(PlayerController playerController)
    {
        int id = playerController.GetLocalPlayerid();
        bPlayersShowLight[id] = false;
    }

    public void SetOverrideLight(PlayerController playerController, Light light)
    {
        int id = playerController.GetLocalPlayerid();
        playersOverrideLight[id] = light;
    }

    /// <summary>
    /// When a &gt; b the range wraps past 360; for example, a = 300 and b = 60 is true at 330 and
    /// at 30. Both ends are inclusive.
    /// </summary>
    public bool IsBetweenTwoTime(float a, float b)
    {
        if(a > b)
        {
            return timeOfDay <= b || timeOfDay >= a;
        }
        return timeOfDay <= b && timeOfDay >= a;
    }

    public void SetUseFogBlendColor(bool bUseFogBlendColor)
    {
        this.bUseFogBlendColor = bUseFogBlendColor;
    }

    public void SetFogBlendColor(Color fogBlendColor)
    {
        this.fogBlendColor = fogBlendColor;
    }

    /// <summary>
    /// The quarter checks share their boundaries, so 90 counts as both morning and midday;
    /// UpdateTimeOfDay tests them in order.
    /// </summary>
    public bool IsMorning()
    {
        return timeOfDay >= 0f && timeOfDay <= 90f;
    }

    public bool IsMidday()
    {
        return timeOfDay >= 90f && timeOfDay <= 180f;
    }

    public bool IsEvening()
    {
        return timeOfDay >= 180f && timeOfDay <= 270f;
    }

    public bool IsMidnight()
    {
        return timeOfDay >= 270f && timeOfDay <= 360f;
    }

    public int GetDayNum()
    {
        return dayNum;
    }

    public float GetTimeOfDay()
    {
        return timeOfDay;
    }

    /// <summary>
    /// Returns the flag cached by the last UpdateTimeOfDay instead of testing the angle again.
    /// </summary>
    public bool IsDayFast()
    {
        return bisDayTime;
    }

    public void SetDayNum(int dayNum)
    {
        this.dayNum = dayNum;
    }

    public void SetLightsEnabled_Internal(bool bEnabled)
    {
        if (sunLight)
        {
            sunLight.enabled = bEnabled;
        }
        if (moonLight)
        {
            moonLight.enabled = bEnabled;
        }
    }

    /// <summary>
    /// Returns the sun only while it is enabled, otherwise the moon, which may be unassigned.
    /// </summary>
    public Light GetCurrentLight()
    {
        if (sunLight)
        {
            if (sunLight.enabled)
            {
                return sunLight;
            }
        }

        return moonLight;
    }

    public float GetTickTimestamp()
    {
        return timeTickTok;
    }

    public float GetSpeed()
    {
        return speed;
    }

    public string GetTimeString()
    {
        return timeString;
    }

    public bool IsProcessSceneChunkObjectAllowed()
    {
        return false;
    }
}

/// <summary>
/// Serialize and Deserialize must keep the same order, a float time followed by an int day, or the
/// fields misalign.
/// </summary>
internal struct DayNightCyclePacket : IHawkMessage
{
    public float timeOfDay;
    public int dayNum;

    public void Deserialize(HawkNetReader reader)
    {
        timeOfDay = reader.ReadSingle();
        dayNum = reader.ReadInt32();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(timeOfDay);
        writer.Write(dayNum);
    }
}
