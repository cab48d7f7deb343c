/*
 * Runs one player's gameplay camera. It is created from a prefab once persistent content has
 * loaded, and registers itself with a camera manager. Each frame, Update smooths the field of view
 * toward an input-driven target. LateUpdate then lets the active camera room and the camera focus
 * place it, and samples the height above world geometry with an asynchronous raycast. The render
 * callbacks add a shake offset for the render only. Graphics and player settings are reapplied
 * whenever the save manager or the assigned player controller reports new settings, and lists of
 * caller-owned handles act as locks on the field of view and on the active room.
 */
using FMODUnity;
using Rewired;
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;

[RequireComponent(typeof(Camera))]
[RequireComponent(typeof(StudioListener))]
[RequireComponent(typeof(GameplayCameraPostProcessing))]
[RequireComponent(typeof(GameplayCameraIndoorOutdoor))]
[RequireComponent(typeof(GameplayCameraWater))]
[RequireComponent(typeof(GameplayCameraFX))]
[RequireComponent(typeof(GameplayCameraTunnel))]
[RequireComponent(typeof(GameplayCameraAudioPhysics))]
public class GameplayCamera : MonoBehaviour
{
    /// <summary>
    /// Shared by every instance: each camera's Update resets it, and the first camera to reach
    /// OnPreCull in a frame sets it, so the full screen is cleared to black once per frame even
    /// when several cameras render into split viewport rects.
    /// </summary>
    static bool WasACameraRenderered;
    protected bool bInputAllowed = true;
    public System.Action<GameplayCamera> onDestroy;
    public System.Action<GameplayCamera> onPreCull, onPrePostCull, onPreRender, onPostRender;
    public System.Action<GameplayCamera> onPlayerControllerAssigned;
    public System.Action<GameplayCamera, int> onCullingMaskChanged;
    public System.Action<GameplayCamera, RenderTexture> onRenderTextureChanged;
    [Header("Camera settings")]
    [SerializeField]
    LayerMask cameraCollideMask;
    [SerializeField]
    RectTransform canvasRectTransform;
    [SerializeField]
    UICamera uiCameraPrefab;
    [SerializeField]
    PlayerRumbleDataScriptableObject cameraShakeRumbleData;
    [Header("Camera culling")]
    [SerializeField]
    GameplayCameraLayerCullingData cameraCullingData;
    protected new Camera camera;
    protected PlayerController playerController;
    protected CameraFocus cameraFocus;
    protected Player player;
    protected StudioListener fmodListener;
    protected LayerMask worldMask;
    protected const float MaxLocalDistanceFromWorld = 200.0f;
    protected const float LocalDistanceFromWorldInterval = 0.3f;
    /// <summary>
    /// Time of the last height sample; UpdateLocalDistanceToWorld only runs again once
    /// LocalDistanceFromWorldInterval seconds have passed since it.
    /// </summary>
    float localDistanceTime;
    protected float localDistanceToWorld;
    int localPlayerid;
    float renderDistance = 1.0f;
    public const float FOV_MIN = 30.0f;
    public const float FOV_MAX = 90.0f;
    public const float RENDERDISTANCE_MIN = 0.4f;
    public const float RENDERDISTANCE_MAX = 1;
    int rewired_LookDeltaX_id, rewired_LookDeltaY_id;
    GameplayCameraTunnel gameplayCameraTunnel;
    GameplayCameraIndoorOutdoor gameplayCameraIndoorOutdoor;
    GameplayCameraFX gameplayCameraFX;
    SavePlayerSettingsData settingsData;
    /// <summary>
    /// Any non-null handle in this list locks the field of view; SetFOV then leaves the camera and
    /// the target unchanged unless the caller overrides the lock. Callers must pass the same object
    /// to LockFOV and UnlockFOV.
    /// </summary>
    List<object> fovHandles = new List<object>();
    List<CameraRoom> insideCameraRooms = new List<CameraRoom>();
    /// <summary>
    /// While this list holds any handle, UpdateCamera skips the active room, so the camera focus
    /// alone places the camera.
    /// </summary>
    List<object> disableActiveRoomHandles = new List<object>();
    const float FOV_ZOOM_SPEED = 5.0f;
    const float MAX_LAYER_DISTANCE = 3000.0f;
    /// <summary>
    /// One far distance per Unity layer, indexed by layer number; layers not named in the culling
    /// data keep 0, which Unity treats as the camera's own far clip plane.
    /// </summary>
    float[] layerFarPlanes = new float[32];
    int rewired_fovZoom_ID;
    float defaultFOV;
    float targetFOV;
    UICamera uiCamera;
    public const int SmallScreenshotWidth = 256, SmallScreenshotHeight = 256;
    Coroutine shakeCoroutine;
    /// <summary>
    /// Shake pose, set by the shake coroutine, added in OnPreCull and removed in OnPostRender, so
    /// other code reading the transform outside rendering sees the unshaken pose.
    /// </summary>
    Vector3 shakeOffset;
    Quaternion shakeRotation;
    CameraRoom activeRoom;
    bool bHasHadCameraFocus;
    /// <summary>
    /// Token passed to the loading canvas when the loading screen is shown before any focus exists;
    /// SetCameraFocus hides the screen with the same token and then clears it.
    /// </summary>
    object loadingScreenHandle;
    PlayerRumbleInstance shakeRumbleInstance;
    NativeArray<RaycastHit> updateLocalDistanceToWorld_Results;
    NativeArray<RaycastCommand> updateLocalDistanceToWorld_Commands;
    JobHandle updateLocalDistanceToWorld_Handle;

    /// <summary>
    /// Waits for persistent content, then spawns the prefab 400 units up and hands it to onCreated;
    /// if the prefab or the instance is missing, onCreated is not called.
    /// </summary>
    public static void CreateGameplayCamera(System.Action<GameplayCamera> onCreated)
    {
        UnitySingleton<PersistentContentManager>.Instance.AwaitLoad(() =>
        {
            GameplayCamera prefab = UnitySingleton<PersistentContentManager>.Instance.GetGameplayCameraPrefab();
            if (prefab)
            {
                GameplayCamera newCamera = Instantiate(prefab);
                if (newCamera)
                {
                    newCamera.transform.position = Vector3.up * 400;
                    newCamera.transform.eulerAngles = new Vector3(FOV_MAX, 0, 0);
                    onCreated?.Invoke(newCamera);
                }
            }
        });
    }

    /// <summary>
    /// Length-one native arrays are allocated here for the downward height raycast; OnDestroy
    /// completes the job before disposing them. OnApplySettings runs here to pick up the current
    /// graphics settings before any player settings exist.
    /// </summary>
    protected virtual void Awake()
    {
        camera = GetComponent<Camera>();
        camera.eventMask = 0;
        updateLocalDistanceToWorld_Results = new NativeArray<RaycastHit>(1, Allocator.Persistent);
        updateLocalDistanceToWorld_Commands = new NativeArray<RaycastCommand>(1, Allocator.Persistent);
        // Store original FOV
        defaultFOV = camera.fieldOfView;
        fmodListener = GetComponent<StudioListener>();
        rewired_LookDeltaX_id = ReInput.mapping.GetActionId("LookDeltaX");
        rewired_LookDeltaY_id = ReInput.mapping.GetActionId("LookDeltaY");
        defaultFOV = camera.fieldOfView;
        shakeRotation = Quaternion.identity;
        SetFOV(defaultFOV);
        worldMask = LayerMask.GetMask("World", "WorldLarge", "Terrain");
        gameplayCameraTunnel = GetComponent<GameplayCameraTunnel>();
        gameplayCameraIndoorOutdoor = GetComponent<GameplayCameraIndoorOutdoor>();
        gameplayCameraFX = GetComponent<GameplayCameraFX>();
        OnApplySettings();
        rewired_fovZoom_ID = ReInput.mapping.GetActionId("FovZoom");
        if (uiCameraPrefab)
            uiCamera = Instantiate(uiCameraPrefab);
        UnitySingleton<GameplayCameraManager>.Instance.Assign(this);
    }

    /// <summary>
    /// Builds per-layer far distances from the culling data: a distance of 0 or less becomes
    /// MAX_LAYER_DISTANCE, and layers flagged to use render distance are scaled by it. Example:
    /// distance 500 with renderDistance 0.6 gives a far plane of 300, and a layer with distance 0
    /// that uses render distance gets 3000 × 0.6 = 1800.
    /// </summary>
    void UpdateCulling()
    {
        if (camera && cameraCullingData != null)
        {
            CameraCullingLayer[] layers = cameraCullingData.GetCameraCullingLayers();
            float maxLayerDistance = MAX_LAYER_DISTANCE;
            foreach (CameraCullingLayer cameraCullingLayer in layers)
            {
                int index = cameraCullingLayer.layer.LayerIndex;
                float distance = cameraCullingLayer.distance <= 0.0f ? maxLayerDistance : cameraCullingLayer.distance;
                if (!cameraCullingLayer.bUseRenderDistance)
                {
                    layerFarPlanes[index] = distance;
                }
                else
                {
                    layerFarPlanes[index] = distance * renderDistance;
                }
            }
            // The whole array is assigned again, since the camera only takes new per-layer
            // distances when this property is set.
            camera.layerCullDistances = layerFarPlanes;
        }
    }

    void OnEnable()
    {
        if (UnitySingleton<GameplayCameraManager>.Instance)
            UnitySingleton<GameplayCameraManager>.GetRawInstance().AssignActive(this);
        SaveGameManager.onApplySettings += OnApplySettings;
    }

    void OnDisable()
    {
        if (UnitySingleton<GameplayCameraManager>.InstanceExists)
            UnitySingleton<GameplayCameraManager>.GetRawInstance().UnassignActive(this);
        SaveGameManager.onApplySettings -= OnApplySettings;
    }

    /// <summary>
    /// The pending raycast job must finish before its arrays are disposed, because disposing native
    /// arrays still in use by a scheduled job throws.
    /// </summary>
    void OnDestroy()
    {
        if (UnitySingleton<GameplayCameraManager>.InstanceExists)
            UnitySingleton<GameplayCameraManager>.GetRawInstance().Unassign(this);
        updateLocalDistanceToWorld_Handle.Complete();
        updateLocalDistanceToWorld_Results.Dispose();
        updateLocalDistanceToWorld_Commands.Dispose();
        if (uiCamera)
            Destroy(uiCamera.gameObject);
        if (shakeRumbleInstance != null)
        {
            shakeRumbleInstance.Stop();
            shakeRumbleInstance.Release();
        }
        if (activeRoom)
        {
            activeRoom.UnsetupRoom(this);
            activeRoom = null;
        }
        UnityEngine.AddressableAssets.Addressables.ReleaseInstance(gameObject);
        onDestroy?.Invoke(this);
    }

    protected virtual void OnValidate() { }

    /// <summary>
    /// The first room entered becomes active; later rooms only queue in the list until the active
    /// one is removed.
    /// </summary>
    public void AddRoom(CameraRoom cameraRoom)
    {
        insideCameraRooms.Add(cameraRoom);
        if (activeRoom == null)
        {
            activeRoom = cameraRoom;
            activeRoom.SetupRoom(this);
        }
    }

    /// <summary>
    /// When the active room is left, the earliest-added remaining room takes over, so the rooms
    /// behave as a queue ordered by entry.
    /// </summary>
    public void RemoveRoom(CameraRoom cameraRoom)
    {
        if (insideCameraRooms.Remove(cameraRoom))
        {
            if (activeRoom && activeRoom == cameraRoom)
            {
                activeRoom.UnsetupRoom(this);
                activeRoom = null;
                if (insideCameraRooms.Count > 0)
                {
                    activeRoom = insideCameraRooms[0];
                    activeRoom.SetupRoom(this);
                }
            }
        }
    }

    /// <summary>
    /// Renders one 256×256 frame offscreen with a full view rect and returns the raw RGB24 pixels,
    /// 256 × 256 × 3 = 196608 bytes with no image encoding. CTAA is switched off for the capture
    /// and restored afterwards, and post-processing is marked dirty before and after so its effects
    /// are rebuilt for the changed target and again for the normal view.
    /// </summary>
    public byte[] TakeSmallScreenShot()
    {
        bool bPreviousCTAAState = false;
        CTAA_PC ctaa = GetComponent<CTAA_PC>();
        if (ctaa)
        {
            bPreviousCTAAState = ctaa.enabled;
            ctaa.enabled = false;
        }
        PostProcessLayer postProcessLayer = GetComponent<PostProcessLayer>();
        if (postProcessLayer)
        {
            postProcessLayer.bEffectsDirty = true;
        }
        Rect previousRect = camera.rect;
        SetViewRect(new Rect(0, 0, 1, 1));
        RenderTexture rt = new RenderTexture(SmallScreenshotWidth, SmallScreenshotHeight, 16);
        camera.targetTexture = rt;
        Texture2D screenShot = new Texture2D(SmallScreenshotWidth, SmallScreenshotHeight, TextureFormat.RGB24, false);
        screenShot.name = "Screenshot";
        camera.Render(); 
        // ReadPixels copies from the active render texture, so the target must be made active
        // after Render and before reading.
        RenderTexture.active = rt;
        screenShot.ReadPixels(new Rect(0, 0, SmallScreenshotWidth, SmallScreenshotHeight), 0, 0);
        screenShot.Apply();
        camera.targetTexture = null;
        RenderTexture.active = null;
        SetViewRect(previousRect);
        rt.Release();
        Destroy(rt);
        byte[] bytes = screenShot.GetRawTextureData();
        Destroy(screenShot);
        if (postProcessLayer)
        {
            postProcessLayer.bEffectsDirty = true;
        }
        if (ctaa)
        {
            ctaa.enabled = bPreviousCTAAState;
        }
        return bytes;
    }

    /// <summary>
    /// A new shake replaces the running one without stopping its rumble; the rumble instance is
    /// still set, so the new coroutine keeps using it instead of creating another.
    /// </summary>
    public void Shake(CameraShakeSettings cameraShake)
    {
        if (shakeCoroutine != null)
            StopCoroutine(shakeCoroutine);
        shakeCoroutine = StartCoroutine(ShakeEnumerator(cameraShake));
    }

    /// <summary>
    /// Runs at full pose strength for `duration` and then fades out over `buildUpTime`, with the
    /// pose randomised every frame. In the first loop the factor passes 1 after buildUpTime, and
    /// Lerp and Slerp clamp it, so the shake holds full strength. Example: duration 1 and
    /// buildUpTime 0.25 give 40% strength at 0.1 s and full strength from 0.25 s to 1 s, then a
    /// 0.25 s fade. With buildUpTime 0 the fade loop is skipped.
    /// </summary>
    IEnumerator ShakeEnumerator(CameraShakeSettings cameraShake)
    {
        float time = Time.time;
        if (shakeRumbleInstance == null && cameraShakeRumbleData && playerController)
        {
            shakeRumbleInstance = cameraShakeRumbleData.CreateInstance(PlayerRumbleMode.Loop, playerController);
            shakeRumbleInstance.Play();
        }
        while (Time.time - time < cameraShake.duration)
        {
            Vector3 randomDir = UnityEngine.Random.insideUnitSphere * cameraShake.pow;
            Quaternion randomRot = Quaternion.AngleAxis(UnityEngine.Random.value * cameraShake.pow, Vector3.right);
            randomRot *= Quaternion.AngleAxis(UnityEngine.Random.value * cameraShake.pow, Vector3.forward);
            float factor = 1;
            if (cameraShake.buildUpTime > 0)
            {
                factor = (Time.time - time) / cameraShake.buildUpTime;
            }
            shakeOffset = Vector3.Lerp(Vector3.zero, randomDir, factor);
            shakeRotation = Quaternion.Slerp(Quaternion.identity, randomRot, factor);
            yield return null;
        }
        time = Time.time;
        while (Time.time - time < cameraShake.buildUpTime)
        {
            Vector3 randomDir = UnityEngine.Random.insideUnitSphere * cameraShake.pow;
            Quaternion randomRot = Quaternion.AngleAxis(UnityEngine.Random.value * cameraShake.pow, Vector3.right);
            randomRot *= Quaternion.AngleAxis(UnityEngine.Random.value * cameraShake.pow, Vector3.forward);
            float factor = (Time.time - time) / cameraShake.buildUpTime;
            shakeOffset = Vector3.Lerp(randomDir, Vector3.zero, factor);
            shakeRotation = Quaternion.Slerp(randomRot, Quaternion.identity, factor);
            yield return null;
        }
        // The rumble is stopped only when the shake runs to the end; the reset below also leaves
        // the render-time offset neutral.
        if (shakeRumbleInstance != null)
        {
            shakeRumbleInstance.Stop();
            shakeRumbleInstance.Release();
            shakeRumbleInstance = null;
        }
        shakeOffset = Vector3.zero;
        shakeRotation = Quaternion.identity;
    }

    void Update()
    {
        WasACameraRenderered = false;
        UpdateFOV();
    }


    /// <summary>
    /// Only a local player with an input manager zooms. The zoom axis moves the target by five
    /// degrees per unit of axis within the 30–90 range, and the actual FOV eases toward it.
    /// Example: FOV 60, target 80 and a frame time of 0.02 give 60 + 20 × 0.1 = 62. The write
    /// overrides FOV locks, does not touch the target, and only saves while zoom input is allowed.
    /// </summary>
    void UpdateFOV()
    {
        if (player != null && playerController && playerController.IsLocal())
        {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
            if (inputManager)
            {
                bool bAllowInput = inputManager.IsGameplayInputEnabled();
                bool bAllowFocus = cameraFocus ? cameraFocus.IsFOVChangeAllowed() : true;
                if (bAllowInput && bAllowFocus)
                {
                    float fovAxis = player.GetAxis(rewired_fovZoom_ID);
                    targetFOV -= fovAxis * FOV_ZOOM_SPEED;
                    targetFOV = Mathf.Clamp(targetFOV, FOV_MIN, FOV_MAX);
                }
                float newFov = GetFOV();
                newFov = Mathf.Lerp(newFov, targetFOV, Time.deltaTime * FOV_ZOOM_SPEED);
                newFov = Mathf.Clamp(newFov, FOV_MIN, FOV_MAX);
                SetFOV(newFov, false, bAllowInput && bAllowFocus, true);
            }
        }
    }

    /// <summary>
    /// The shake is applied just before culling so it affects what is rendered; OnPostRender
    /// reverses it.
    /// </summary>
    void OnPreCull()
    {
        if (!WasACameraRenderered)
        {
            WasACameraRenderered = true;
            GL.Viewport(new Rect(0, 0, Screen.width, Screen.height));
            GL.Clear(true, true, Color.black);
        }
        transform.position += shakeOffset;
        transform.rotation *= shakeRotation;
        onPreCull?.Invoke(this);
        onPrePostCull?.Invoke(this);
    }

    void OnPreRender()
    {
        onPreRender?.Invoke(this);
    }

    void OnPostRender()
    {
        transform.position -= shakeOffset;
        // Multiplying by the inverse undoes the earlier rotation: (R·S)·S⁻¹ = R, which puts the
        // unshaken rotation back.
        transform.rotation *= Quaternion.Inverse(shakeRotation);
        onPostRender?.Invoke(this);
    }

    public void ResetSettings()
    {
        SetFOV(defaultFOV);
    }

    /// <summary>
    /// Called from Awake, on every save-manager settings event, and whenever player settings load;
    /// the FOV step only applies once player settings exist.
    /// </summary>
    void OnApplySettings()
    {
        SaveGraphicsData graphicsData = SaveGameManager.Instance.GetGraphicsData();
        if (graphicsData != null)
        {
            SetRenderDistance(graphicsData.renderDistance);
            SetOcclusionCulling(graphicsData.bOcclusionCulling);
            SetHDRAllowed(graphicsData.bAllowHDR);
        }
        if (settingsData != null)
        {
            SetFOV(settingsData.fov);
        }
    }

    /// <summary>
    /// Only the first controller is kept; later calls log an error. Settings and the Rewired player
    /// are applied at once when already present, and the subscriptions catch ones that arrive
    /// later.
    /// </summary>
    public void AssignPlayerController(PlayerController playerController)
    {
        if (!this.playerController)
        {
            this.playerController = playerController;
            if (playerController)
            {
                SavePlayerSettingsData settings = playerController.GetPlayerSettings();
                if (settings != null)
                {
                    OnSettingLoaded(settings);
                }
                playerController.onSettingsDataLoaded += OnSettingLoaded;
                PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
                if (inputManager)
                {
                    player = inputManager.GetRewiredPlayer();
                    if (player != null)
                    {
                        OnRewiredPlayerAssigned(player);
                    }
                    inputManager.onRewiredPlayerAssigned += OnRewiredPlayerAssigned;
                }
                onPlayerControllerAssigned?.Invoke(this);
            }
        }
        else
        {
            Debug.LogError("Already assigned player controller");
        }
    }

    void OnRewiredPlayerAssigned(Player player)
    {
        this.player = player;
    }

    void OnSettingLoaded(SavePlayerSettingsData settingsData)
    {
        this.settingsData = settingsData;
        OnApplySettings();
    }

    void LateUpdate()
    {
        UpdateCamera();
        UpdateLocalDistanceToWorld();
    }

    /// <summary>
    /// The room's pose is recorded after it updates and restored after the focus updates. While a
    /// room is allowed, its placement therefore wins, although the focus still runs its update each
    /// frame.
    /// </summary>
    void UpdateCamera()
    {
        bool bActiveRoomAllowed = activeRoom && IsActiveRoomAllowed();
        Vector3 position = Vector3.zero;
        Quaternion rotation = Quaternion.identity;
        if (bActiveRoomAllowed)
        {
            activeRoom.UpdateCamera(this);
            position = transform.position;
            rotation = transform.rotation;
        }
        if (cameraFocus)
        {
            cameraFocus.UpdateCamera(this);
        }
        if (bActiveRoomAllowed)
        {
            transform.position = position;
            transform.rotation = rotation;
        }
    }

    void UpdateLocalDistanceToWorld()
    {
        if (Time.time - localDistanceTime >= LocalDistanceFromWorldInterval)
        {
            localDistanceTime = Time.time;
            float newLocalDistanceToWorld = localDistanceToWorld;
            // The raycast scheduled on the previous interval is completed and read here, which also
            // frees the command and result arrays for the next batch. The height therefore lags one
            // interval, 0.3 seconds, behind the camera.
            updateLocalDistanceToWorld_Handle.Complete();
            RaycastHit oldHitResults = updateLocalDistanceToWorld_Results[0];
            // If the ray hits nothing while the camera is above y = 0, the previous distance is
            // kept. Below y = 0 the distance becomes 0.
            if (oldHitResults.collider != null)
            {
                newLocalDistanceToWorld = oldHitResults.distance;
            }
            else if (transform.transform.position.y < 0)
            {
                newLocalDistanceToWorld = 0;
            }
            // The new ray starts at the current position, points straight down with no length
            // limit, and only tests the world mask; its result is read on the next interval.
            updateLocalDistanceToWorld_Commands[0] = new RaycastCommand(transform.position, Vector3.down, float.PositiveInfinity, worldMask);
            updateLocalDistanceToWorld_Handle = RaycastCommand.ScheduleBatch(updateLocalDistanceToWorld_Commands, updateLocalDistanceToWorld_Results, 1);
            localDistanceToWorld = newLocalDistanceToWorld;
        }
    }

    public void EnableInput()
    {
        bInputAllowed = true;
    }

    public void DisableInput()
    {
        bInputAllowed = false;
    }

    public LayerMask GetCollisionLayerMask()
    {
        return cameraCollideMask;
    }

    public CameraFocus GetCameraFocus()
    {
        return cameraFocus;
    }

    public bool IsUpdateInput()
    {
        return enabled;
    }

    // Update Culling when we change the distance
    public void SetRenderDistance(float renderDistance)
    {
        // Example: a saved render distance of 0.2 is clamped to 0.4 before it scales the culling
        // layers.
        this.renderDistance = Mathf.Clamp(renderDistance, RENDERDISTANCE_MIN, RENDERDISTANCE_MAX);
        UpdateCulling();
    }

    public GameplayCameraTunnel GetGameplayCameraTunnel()
    {
        return gameplayCameraTunnel;
    }

    public GameplayCameraIndoorOutdoor GetGameplayCameraIndoorOutdoor()
    {
        return gameplayCameraIndoorOutdoor;
    }

    /// <summary>
    /// The previous focus is told to unfocus before the new one is stored. The first non-null focus
    /// also hides the loading screen that SetLocalPlayerid may have shown.
    /// </summary>
    public void SetCameraFocus(CameraFocus cameraFocus)
    {
        if (this.cameraFocus != null)
        {
            this.cameraFocus.OnUnfocus(this);
        }
        this.cameraFocus = cameraFocus;
        if (this.cameraFocus != null)
        {
            bHasHadCameraFocus = true;
            if (loadingScreenHandle != null)
            {
                UnitySingleton<UILoadingCanvas>.Instance.HideLoadingScreen(loadingScreenHandle);
                loadingScreenHandle = null;
            }
            this.cameraFocus.OnFocus(this);
        }
    }

    public void SetOcclusionCulling(bool bOcclusionEnabled)
    {
        if (camera)
        {
            camera.useOcclusionCulling = bOcclusionEnabled;
        }
    }

    public void SetHDRAllowed(bool bAllowHDR)
    {
        if (camera)
        {
            camera.allowHDR = bAllowHDR;
        }
    }

    /// <summary>
    /// Tests against the frustum of the camera passed in, not of this one.
    /// </summary>
    public bool IsVisible(Vector3 pos, Vector3 boundSize, Camera camera)
    {
        var frustum = GeometryUtility.CalculateFrustumPlanes(camera);
        var bounds = new Bounds(pos, boundSize);
        return GeometryUtility.TestPlanesAABB(frustum, bounds);
    }

    public bool IsTargeting()
    {
        return cameraFocus;
    }

    /// <summary>
    /// Moves this camera onto its player's layer and makes it render only that player's layer among
    /// Player1–Player4. Example: id 0 uses the layer "Player1" and removes Player2–Player4 from the
    /// mask. Until a focus has been set, the loading screen is shown once under a fresh token.
    /// </summary>
    public void SetLocalPlayerid(int localPlayerid)
    {
        this.localPlayerid = localPlayerid;
        if (!bHasHadCameraFocus && loadingScreenHandle == null)
        {
            loadingScreenHandle = new object();
            UnitySingleton<UILoadingCanvas>.Instance.ShowLoadingScreen(loadingScreenHandle, null, true);
        }
        if (camera)
        {
            LayerMask player1Mask = LayerMask.NameToLayer("Player" + 1);
            LayerMask player2Mask = LayerMask.NameToLayer("Player" + 2);
            LayerMask player3Mask = LayerMask.NameToLayer("Player" + 3);
            LayerMask player4Mask = LayerMask.NameToLayer("Player" + 4);
            LayerMask newPlayerMask = LayerMask.NameToLayer("Player" + (localPlayerid + 1));
            gameObject.layer = newPlayerMask;
            camera.cullingMask &= ~(1 << player1Mask);
            camera.cullingMask &= ~(1 << player2Mask);
            camera.cullingMask &= ~(1 << player3Mask);
            camera.cullingMask &= ~(1 << player4Mask);
            camera.cullingMask |= 1 << newPlayerMask;
            if (fmodListener)
            {
                fmodListener.enabled = true;
            }
            onCullingMaskChanged?.Invoke(this, camera.cullingMask);
        }
    }

    public void SetFOVToDefault(bool bSave, bool bSetTarget, bool bOverrideLock = false)
    {
        SetFOV(defaultFOV, bSetTarget, bSave, bOverrideLock);
    }

    public void SetFOVToSave()
    {
        if (fovHandles.Count == 0 && settingsData != null)
        {
            SetFOV(settingsData.fov, true, false, false);
        }
    }

    /// <summary>
    /// With the FOV locked, the value can still be saved to the settings while the camera and the
    /// target stay unchanged; bOverrideLock lets the camera write and the target write through
    /// regardless of handles.
    /// </summary>
    public void SetFOV(float fov, bool bSetTargetFOV = true, bool bSave = true, bool bOverrideLock = false)
    {
        // Null entries are dropped first so they cannot hold a lock.
        fovHandles.RemoveAll(x => x == null);
        bool bIsFOVLocked = !bOverrideLock && fovHandles.Count > 0;
        if (!bIsFOVLocked && camera)
        {
            camera.fieldOfView = fov;
        }
        if (settingsData != null && bSave)
        {
            settingsData.fov = fov;
        }
        if (bSetTargetFOV && !bIsFOVLocked)
        {
            targetFOV = fov;
        }
    }

    public void DisableActiveRoom(object handle)
    {
        disableActiveRoomHandles.Add(handle);
    }

    public void EnableActiveRoom(object handle)
    {
        disableActiveRoomHandles.Remove(handle);
    }

    public void LockFOV(object handle)
    {
        fovHandles.Add(handle);
    }

    public void UnlockFOV(object handle)
    {
        fovHandles.Remove(handle);
    }

    public void SetRenderingEnabled(bool bEnabled)
    {
        if (camera)
        {
            camera.enabled = bEnabled;
        }
    }

    /// <summary>
    /// Falls back to the default FOV when there is no camera component.
    /// </summary>
    public float GetFOV()
    {
        if (camera)
        {
            return camera.fieldOfView;
        }
        return defaultFOV;
    }

    public float GetSaveFOV()
    {
        if (settingsData != null)
        {
            return settingsData.fov;
        }
        return defaultFOV;
    }


    public Camera GetCamera()
    {
        return camera;
    }

    /// <summary>
    /// Keeps the game camera, the UI camera and the canvas scaling consistent for split screen; the
    /// scaler matches height or width based on the new rect.
    /// </summary>
    public void SetViewRect(Rect rect)
    {
        if (camera)
            camera.rect = rect;
        if (uiCamera)
            uiCamera.SetViewRect(rect);
        if (canvasRectTransform)
        {
            CanvasScaler canvasScaler = canvasRectTransform.GetComponent<CanvasScaler>();
            if (canvasScaler)
                canvasScaler.matchWidthOrHeight = IsShouldMatchHeight() ? 1 : 0;
        }
    }

    /// <summary>
    /// Returns 0 while input is disabled; otherwise reads the raw axis value from the Rewired
    /// player.
    /// </summary>
    public float GetAxisNonRelative(string name)
    {
        if (bInputAllowed == false)
        {
            return 0;
        }
        return player.GetAxis(name);
    }

    /// <summary>
    /// Uses Rewired's relative axis, with absoluteToRelMult scaling absolute input into a per-frame
    /// delta.
    /// </summary>
    public float GetAxis(string name, float absoluteToRelMult = 50)
    {
        if (bInputAllowed == false)
        {
            return 0;
        }
        return player.GetAxisRelative(name, absoluteToRelMult);
    }

    /// <summary>
    /// Scaled by the player's sensitivity; it stays 0 until player settings have loaded.
    /// </summary>
    public float GetAxisDeltaX()
    {
        if (bInputAllowed == false || settingsData == null)
        {
            return 0;
        }
        return player.GetAxisRelative(rewired_LookDeltaX_id) * settingsData.sensitivity;
    }

    /// <summary>
    /// Same scaling as the X delta, with the sign flipped when the player inverts Y.
    /// </summary>
    public float GetAxisDeltaY()
    {
        if (bInputAllowed == false || settingsData == null)
        {
            return 0;
        }
        float input = player.GetAxisRelative(rewired_LookDeltaY_id) * settingsData.sensitivity;
        if (settingsData.bLookInvertY)
        {
            input *= -1;
        }
        return input;
    }

    public bool GetButton(string actionName)
    {
        if (bInputAllowed == false)
        {
            return false;
        }
        return player.GetButton(actionName);
    }

    public bool GetButton(int actionid)
    {
        if (bInputAllowed == false)
        {
            return false;
        }
        return player.GetButton(actionid);
    }

    bool IsActiveRoomAllowed()
    {
        return disableActiveRoomHandles.Count == 0;
    }

    public PlayerController GetPlayerController()
    {
        return playerController;
    }

    public StudioListener GetStudioListener()
    {
        return fmodListener;
    }

    public UICamera GetUICamera()
    {
        return uiCamera;
    }

    /// <summary>
    /// Full or equal-sided rects match height. A rect 0.5 wide and not square, as in a left/right
    /// split, matches width. Example: width 1, height 0.5 gives true; width 0.5, height 1 gives
    /// false.
    /// </summary>
    public bool IsShouldMatchHeight()
    {
        if (camera)
        {
            if (camera.rect.width != camera.rect.height)
                return camera.rect.width != 0.5f;
            return true;
        }
        return true;
    }

    // Assume worldMask is 2^World|WorldLarge|Terrain
    public float GetLocalDistanceFromWorld()
    {
        return localDistanceToWorld;
    }

    /// <summary>
    /// Without a focus the cutoff defaults to on.
    /// </summary>
    public bool IsUsingCharacterCutoff()
    {
        if (!cameraFocus)
            return true;
        return cameraFocus.IsUsingCharacterCutoff();
    }

    public GameplayCameraFX GetGameplayCameraFX()
    {
        return gameplayCameraFX;
    }

    public RectTransform GetCanvasRectTransform()
    {
        return canvasRectTransform;
    }
}
