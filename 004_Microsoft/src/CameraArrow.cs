/*
 * Renders a 3D arrow that points each local player at their assigned target into one shared
 * offscreen texture. SetArrowTarget stores targets by Rewired local player id. The gameplay camera
 * manager's pre-cull callback then calls OnCameraPreCull for each gameplay camera, which orients
 * the arrow for that camera's player and renders it with this disabled camera. The arrow stays on
 * the "Invisible" layer except during that manual render, so regular cameras skip it.
 */
using UnityEngine;
using Rewired;

[DisallowMultipleComponent]
[RequireComponent(typeof(Camera))]
[UnitySingleton(UnitySingletonAttribute.Type.LoadedFromResources, true, "Prefabs/Camera/CameraArrow")]
public class CameraArrow : UnitySingleton<CameraArrow>
{
    private Camera camera;
    
    [SerializeField] private GameObject arrowGameObject;
    
    private LayerMask visibleMask, invisibleMask;
    
    /// <summary>
    /// Indexed by local player id, so ids must lie in 0..playerCount-1. A null entry means that
    /// player gets no arrow render.
    /// </summary>
    private Transform[] player_targetTransforms;
    private Quaternion[] player_currentArrowRotation;
    
    private RenderTexture renderTexture; 
    #region MonoBehaviour
    protected override void Awake()
    {
        base.Awake();
        
        player_targetTransforms = new Transform[ReInput.players.playerCount];
        player_currentArrowRotation = new Quaternion[ReInput.players.playerCount];
        // 400x300 colour target with a 32-bit depth buffer. A single texture serves every player,
        // so each render overwrites the last one.
        renderTexture = new RenderTexture(400, 300, 32, RenderTextureFormat.ARGB32);
        
        camera = GetComponent<Camera>();
        if (camera)
        {
            camera.targetTexture = renderTexture;
            // Disabled so it never renders by itself; OnCameraPreCull drives it through Render().
            camera.enabled = false;
        }
        
        // NameToLayer yields layer indices, which are later assigned back to
        // arrowGameObject.layer.
        visibleMask = LayerMask.NameToLayer("Visible");
        invisibleMask = LayerMask.NameToLayer("Invisible");
    }

    private void OnEnable()
    {
        if (UnitySingleton<GameplayCameraManager>.Instance)
        {
            UnitySingleton<GameplayCameraManager>.Instance.onCameraPreCull.AddCallback(OnCameraPreCull);
        }
    }

    private void OnDisable()
    {
        if (UnitySingleton<GameplayCameraManager>.InstanceExists)
        {
            UnitySingleton<GameplayCameraManager>.Instance.onCameraPreCull.RemoveCallback(OnCameraPreCull);
        }
    }

    private void OnDestroy()
    {
        // Frees the texture's GPU memory when the singleton is destroyed.
        if (renderTexture)
        {
            renderTexture.Release();
        }
    }
    #endregion
    
    private void OnCameraPreCull(GameplayCamera gameplayCamera)
    {
        if (!arrowGameObject)
        {
            return;
        }
        
        // Make the arrow object visible to the render arrow camera
        arrowGameObject.layer = visibleMask;
        
        PlayerController playerController = gameplayCamera.GetPlayerController();
        if (playerController)
        {
            int playerid = playerController.GetLocalPlayerid();
            Transform targetTransform = player_targetTransforms[playerid];
            
            if (targetTransform)
            {
                Vector3 targetDir = targetTransform.position - gameplayCamera.transform.position;
                // The inverted gameplay camera rotation, with roll dropped, is composed after the
                // look-at rotation. This expresses the target direction relative to the camera's
                // yaw and pitch, and the extra 30 degrees on x then tilts the arrow.
                Vector3 rotationEuler = Quaternion.Inverse(gameplayCamera.transform.rotation).eulerAngles;
                rotationEuler.z = 0.0f;
                Quaternion arrowRotation = Quaternion.LookRotation(targetDir, Vector3.up);
                arrowRotation = arrowRotation *  Quaternion.Euler(rotationEuler);
                rotationEuler = arrowRotation.eulerAngles;
                rotationEuler.x += 30.0f;
                arrowRotation.eulerAngles = rotationEuler;
                arrowGameObject.transform.rotation = arrowRotation;
                player_currentArrowRotation[playerid] = arrowRotation;

                // Renders at once, while the arrow is still on the visible layer and before the
                // layer is switched back below.
                camera.Render();
            }
        }
        
        // Make it invisible to regular cameras
        arrowGameObject.layer = invisibleMask;
    }
    
    public void SetArrowTarget(PlayerController playerController, Transform target)
    {
        if (!playerController)
        {
            return;
        }

        int playerid = playerController.GetLocalPlayerid();
        player_targetTransforms[playerid] = target;
    }

    public RenderTexture GetRenderTexture()
    {
        return renderTexture;
    }
}
