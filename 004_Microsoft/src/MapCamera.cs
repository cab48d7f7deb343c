/*
 * Renders a pannable, zoomable top-down map into a 1920x1080 render texture it owns, for a UI to
 * display. SetPlayerController must be called before anything draws: it stores the player and
 * turns off that player's gameplay camera rendering, which OnDestroy turns back on. On each
 * OnPreCull with a player set, it raises onPreCull and then has the shared icon and navigation
 * renderers draw for that player. The zoom and pan methods change the orthographic size and the
 * X/Z position within fixed limits. Default returns both to the values captured in Awake.
 */
using UnityEngine;

/// <summary>
/// MapCamera for rendering the world map using references from the MinimapManager and its
/// respective logic to render the map and the player icon
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Camera))]
public class MapCamera : MonoBehaviour
{
    /// <summary>
    /// Divisor and multiplier applied to the starting orthographic size: a default size of 100
    /// gives a zoom range of 20 to 200.
    /// </summary>
    private const float ZoomMinScale = 5f;
    private const float ZoomMaxScale = 2f;

    /// <summary>
    /// MoveDelta clamps the camera's X and Z to the range -2000 to 2000.
    /// </summary>
    private const float MaxXZ = 2000f;
    private const int Width = 1920;
    private const int Height = 1080;
    
    public System.Action<MapCamera> onPreCull;

    [SerializeField] private RectTransform canvasRectTransform;

    private Camera camera;
    private float defaultSize;
    private float zoomMaxSize;
    private float zoomMinSize;
    private Vector3 defaultPosition;

    private PlayerController playerController;
    private MinimapNavigationRenderer navigationRenderer;
    private RenderTexture renderTexture;
    private float timeSinceInit;

    private void Awake()
    {
        // Color target with an 8-bit depth buffer and no mipmaps.
        renderTexture = new RenderTexture(new RenderTextureDescriptor(Width, Height, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm, 8, 0)
        {
            msaaSamples = 1
        });
        renderTexture.name = "MapCamera";

        camera = GetComponent<Camera>();
        camera.targetTexture = renderTexture;
        // Sorts transparent objects along the downward Y axis, which matches a camera looking down
        // on the map.
        camera.transparencySortAxis = new Vector3(0, -1, 0);
        camera.transparencySortMode = TransparencySortMode.CustomAxis;

        camera.allowHDR = false;
        camera.allowMSAA = false;

        // Captured from the prefab's camera before any zoom or pan, so that Default can restore
        // them and the zoom limits can derive from them.
        defaultSize = camera.orthographicSize;
        defaultPosition = camera.transform.position;

        zoomMinSize = defaultSize / ZoomMinScale;
        zoomMaxSize = defaultSize * ZoomMaxScale;

        navigationRenderer = MinimapNavigationRenderer.Instance;

        timeSinceInit = Time.time;
    }

    private void OnDestroy()
    {
        if (renderTexture)
        {
            renderTexture.Release();
            Destroy(renderTexture);
        }

        if (playerController)
        {
            var gameplayCamera = playerController.GetGameplayCamera();
            if (gameplayCamera)
            {
                gameplayCamera.SetRenderingEnabled(true);
            }
        }
    }

    private void OnPreCull()
    {
        // Nothing is drawn until SetPlayerController has supplied a player.
        if (!playerController || !camera)
            return;
        
        onPreCull?.Invoke(this);

        if (MinimapIconRenderer.Instance)
        {
            // The last argument stays false for the first 0.1 seconds after Awake and is true
            // after that.
            MinimapIconRenderer.GetRawInstance().RenderIcons(playerController, camera, false, Time.time - timeSinceInit >= 0.1f);
        }

        if (navigationRenderer)
        {
            navigationRenderer.RenderNavigation(playerController);
        }
    }

    public void Default()
    {
        if (camera)
        {
            camera.transform.position = defaultPosition;
            camera.orthographicSize = defaultSize;
        }
    }

    public void ZoomDelta(float delta)
    {
        if (camera)
        {
            // A smaller orthographic size shows less of the map, so a positive delta zooms in;
            // SetZoom then clamps the result.
            SetZoom(camera.orthographicSize - delta);
        }
    }

    public void SetZoom(float zoom)
    {
        if (camera)
        {
            camera.orthographicSize = Mathf.Clamp(zoom, zoomMinSize, zoomMaxSize);
        }
    }

    public void SetCullingMask(int mask)
    {
        if (camera)
        {
            camera.cullingMask = mask;
        }
    }

    public void SetPlayerController(PlayerController playerController)
    {
        this.playerController = playerController;

        if (playerController)
        {
            var gameplayCamera = playerController.GetGameplayCamera();
            if (gameplayCamera)
            {
                // Paired with OnDestroy, which re-enables rendering on the stored player's
                // gameplay camera.
                gameplayCamera.SetRenderingEnabled(false);
            }
        }
    }

    /// <summary>
    /// Focus moves the map camera to the position allowing looking around like walking around the map while being stationary
    /// </summary>
    public void Focus(Vector2 position, bool bZoom = false)
    {
        if (camera)
        {
            // The map's 2D X and Y become world X and Z; the camera's height is kept.
            Vector3 newPosition = camera.transform.position;
            newPosition.x = position.x;
            newPosition.z = position.y;
            camera.transform.position = newPosition;

            if (bZoom)
            {
                // zoomMinSize is the smallest view, which is the closest zoom.
                SetZoom(zoomMinSize);
            }
        }
    }

    public void MoveDelta(Vector2 moveDelta)
    {
        if (camera)
        {
            Vector3 newPosition = camera.transform.position;
            newPosition.x += moveDelta.x;
            newPosition.z += moveDelta.y;

            newPosition.x = Mathf.Clamp(newPosition.x, -MaxXZ, MaxXZ);
            newPosition.z = Mathf.Clamp(newPosition.z, -MaxXZ, MaxXZ);

            camera.transform.position = newPosition;
        }
    }

    public Vector3 ScreenToWorld(Vector3 screen)
    {
        if (camera)
        {
            // Returns Vector3.zero instead of failing when the camera is missing; WorldToScreen
            // does the same.
            return camera.ScreenToWorldPoint(screen);
        }
        return Vector3.zero;
    }

    public Vector3 WorldToScreen(Vector3 world)
    {
        if (camera)
        {
            return camera.WorldToScreenPoint(world);
        }
        return Vector3.zero;
    }

    public RenderTexture GetRenderTexture()
    {
        return renderTexture;
    }

    public RectTransform GetCanvasRectTransform()
    {
        return this.canvasRectTransform;
    }

    public PlayerController GetPlayerController()
    {
        return this.playerController;
    }

    public Camera GetCamera()
    {
        return camera;
    }
}
