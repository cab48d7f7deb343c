/*
 * Draws the player's minimap into its own 512x512 render texture every frame without letting its
 * Camera render. Update builds a command buffer from the camera's matrices, draws the WobblyMap
 * renderers that pass a frustum test, adds icons and navigation on top and runs it at once.
 * LateUpdate then moves the camera over the target at a fixed height and widens the view as the
 * target moves faster. It either turns with the gameplay camera or stays north-up, and reports the
 * angle to the player. CreateMinimapCamera spawns the prefab through Addressables, and
 * OnEnable/OnDisable register it with MinimapCameraManager.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using AsyncOperationHandle = UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle;

/// <summary>
/// MinimapCamera renders the minimap, and its icons onto a render texture for the UI to pick up.
/// The map renderers come from the WobblyMap, icons and navigation from the MinimapIconRenderer and MinimapNavigationRenderer.
/// Rendering is done through a command buffer in Update, the camera follows its target in LateUpdate.
/// </summary>
[RequireComponent(typeof(Camera))]
public class MinimapCamera : MonoBehaviour
{
    // Size of the Minimap render texture
    private const int RenderTexture_Width = 512;
    private const int RenderTexture_Height = 512;
    
    /// <summary>
    /// A smoothed movement of up to 0.3 world units per frame keeps the smallest size; above that
    /// the window spans 1.0, so the zoom reaches its maximum at 1.3.
    /// </summary>
    const float ZoomSpeedDst_Min = 0.3f;
    const float ZoomSpeedDst_Max = 1.0f;
    /// <summary>
    /// Orthographic size range the minimap moves between as speed rises.
    /// </summary>
    const float ZoomSizeMin = 100.0f;
    const float ZoomSizeMax = 200.0f;
    
    public System.Action<MinimapCamera> onPreCull;
    public System.Action<MinimapCamera> onPreRender;
    public System.Action<MinimapCamera> onPostRender;

    private PlayerController playerController;
    private float previousSpeed;
    Plane[] planes = new Plane[6];

    /// <summary>
    /// Fixed world height that LateUpdate places the camera at.
    /// </summary>
    private const float HEIGHT = 1980f;

    private Transform target;
    private Camera camera;
    private RenderTexture renderTexture;
    private Renderer[] mapRenderers;
    private CommandBuffer commandBuffer;
    private MinimapIconRenderer iconRenderer;
    private MinimapNavigationRenderer navigationRenderer;
    private bool bIconRendererExists;
    private bool bNavigationRendererExists;

    public static void CreateMinimapCamera(PlayerController playerController, System.Action<MinimapCamera> onCreated)
    {
        // Instantiated with no parent; playerController is set in the completion callback just
        // before onCreated runs.
        Addressables.InstantiateAsync("Game/Prefabs/Camera/MinimapCamera.prefab", null, false).Completed += (x) =>
        {
            var cameraComp = x.Result.GetComponent<MinimapCamera>();
            cameraComp.playerController = playerController;
            onCreated?.Invoke(cameraComp);
        };
    }
    #region IMPLEMENTATION

    private void Awake()
    {
        camera = GetComponent<Camera>();
        camera.depthTextureMode = DepthTextureMode.None;

        if (WobblyMap.Instance)
        {
            mapRenderers = WobblyMap.GetRawInstance().GetMapRenderers();
        }

        renderTexture = new RenderTexture(RenderTexture_Width, RenderTexture_Height, 8, RenderTextureFormat.RGB111110Float, RenderTextureReadWrite.Default);
        camera.targetTexture = renderTexture;
        camera.transparencySortAxis = new Vector3(0, -1, 0);
        camera.transparencySortMode = TransparencySortMode.CustomAxis;

        // The camera stays disabled; it only supplies matrices and frustum planes for the command
        // buffer drawn in Update.
        camera.enabled = false;

        commandBuffer = new CommandBuffer();
        commandBuffer.name = "MinimapCamera Command Buffer";

        commandBuffer.SetRenderTarget(renderTexture);

        iconRenderer = MinimapIconRenderer.Instance;
        navigationRenderer = MinimapNavigationRenderer.Instance;

        // Renderer presence is checked once here; Update relies only on these flags.
        bIconRendererExists = iconRenderer;
        bNavigationRendererExists = navigationRenderer;
    }

    private void OnEnable()
    {
        if (MinimapCameraManager.Instance)
        {
            MinimapCameraManager.GetRawInstance().Assign(this);
        }
    }

    private void OnDisable()
    {
        if (MinimapCameraManager.InstanceExists)
        {
            MinimapCameraManager.GetRawInstance().Unassign(this);
        }
    }

    private void OnDestroy()
    {
        if (renderTexture)
        {
            renderTexture.Release();
            Destroy(renderTexture);
        }

        if (commandBuffer != null)
        {
            commandBuffer.Release();
            commandBuffer = null;
        }

        AddressablesHelper.DestroyRelease(this.gameObject);
    }

    private void Update()
    {
        // The buffer is rebuilt every frame because the camera matrices and the set of visible
        // renderers change.
        commandBuffer.Clear();
        commandBuffer.SetRenderTarget(renderTexture);
        commandBuffer.SetViewMatrix(camera.worldToCameraMatrix);
        commandBuffer.SetProjectionMatrix(camera.projectionMatrix);
        commandBuffer.ClearRenderTarget(true, true, Color.black);

        // Only map renderers whose bounds intersect the camera frustum are drawn, using sub-mesh 0
        // and pass 0 of their shared material.
        GeometryUtility.CalculateFrustumPlanes(camera, planes);
        
        if (mapRenderers != null)
        {
            foreach (var renderer in mapRenderers)
            {
                if (GeometryUtility.TestPlanesAABB(planes, renderer.bounds))
                {
                    commandBuffer.DrawRenderer(renderer, renderer.sharedMaterial, 0, 0);
                }
            }
        }

        // Icons and navigation are added after the map so they draw over it.
        if (bIconRendererExists)
        {
            iconRenderer.RenderIcons(playerController, commandBuffer, camera, true, true);
        }

        if (bNavigationRendererExists)
        {
            navigationRenderer.RenderNavigation(playerController, commandBuffer);
        }
        // Runs the buffer immediately, using the camera pose left by the previous LateUpdate.
        Graphics.ExecuteCommandBuffer(commandBuffer);
    }

    private void LateUpdate()
    {
        // Final transform must only be set after rendering in Update() is done so the icons are not delayed.
        if (target && playerController)
        {
            var actor = playerController.GetGameplayCamera();
            if (!actor)
                return;

            var data = SaveGameManager.Instance.GetPlayerSettingsData(playerController.GetPlayerSaveSelectedSlot());
            // Without saved settings, the minimap rotates with the camera by default.
            bool bRotateWithCamera = data == null ? true : !data.bLockMinimapRotation;

            Vector3 cameraPosition = transform.position;
            cameraPosition.x = target.position.x;
            cameraPosition.z = target.position.z;
            cameraPosition.y = HEIGHT;

            Vector3 deltaPosition = (cameraPosition - transform.position);
            // Distance the camera moves this frame, in world units.
            float speed = deltaPosition.magnitude;

            // Eases the stored speed toward the new one by Time.deltaTime each frame, so the zoom
            // changes gradually.
            previousSpeed = Mathf.Lerp(previousSpeed, speed, Time.deltaTime);

            // Example: a smoothed speed of 0.8 gives speedDiv 0.5 and an orthographic size of 150;
            // 0.3 or less gives 100, and 1.3 or more gives 200.
            float speedDiv = Mathf.Clamp(previousSpeed - ZoomSpeedDst_Min, 0.0f, ZoomSpeedDst_Max);
            this.camera.orthographicSize = Mathf.Lerp(ZoomSizeMin, ZoomSizeMax, speedDiv);
            transform.position = cameraPosition;

            if (bRotateWithCamera)
            {
                Vector3 cameraEuler = transform.eulerAngles;
                // Eases toward the gameplay camera's yaw at ten times the frame time, then reports
                // the resulting yaw to the player.
                cameraEuler.y = Mathf.LerpAngle(cameraEuler.y, actor.transform.eulerAngles.y, Time.deltaTime * 10.0f);
                transform.eulerAngles = cameraEuler;

                playerController.UpdateMinimapNorthAngle(cameraEuler.y);
            }
            else
            {
                Vector3 cameraEuler = transform.eulerAngles;
                // Locked rotation keeps the minimap north-up and reports an angle of zero.
                cameraEuler.y = 0;
                transform.eulerAngles = cameraEuler;
                playerController.UpdateMinimapNorthAngle(0);
            }
        }
    }

    private void OnPreCull()
    {
        onPreCull?.Invoke(this);
    }

    private void OnPreRender()
    {
        onPreRender?.Invoke(this);
    }

    private void OnPostRender()
    {
        onPostRender?.Invoke(this);
    }
    #endregion

    #region SETGET

    public void SetTargetTransform(Transform target)
    {
        this.target = target;
    }

    public Camera GetCamera()
    {
        return this.camera;
    }

    public RenderTexture GetRenderTexture()
    {
        // Returns the camera's current target texture, which Awake set to the render texture
        // created there.
        return camera.targetTexture;
    }

    public PlayerController GetPlayerController()
    {
        return this.playerController;
    }
    #endregion
}
