/*
 * Turns the object toward each gameplay camera just before that camera renders, so every camera
 * sees it facing it, even with several cameras. The object subscribes to onPreRender on each
 * camera that exists when it is enabled and on any camera assigned later, and unsubscribes from
 * all of them when disabled.
 */
using UnityEngine;

public class Billboard : MonoBehaviour
{
    [SerializeField] private bool bVertical;
    [SerializeField] private bool bInvert;


    private GameplayCameraManager cameraManager;

    private void Awake()
    {
        // The manager is looked up only once. If there is none at Awake, the billboard never
        // subscribes.
        cameraManager = UnitySingleton<GameplayCameraManager>.Instance;
    }

    private void OnEnable()
    {
        if (cameraManager)
        {
            cameraManager.IterateGameplayCameras(OnGameplayCameraSpawned);
            cameraManager.onCameraAssigned.AddCallback(OnGameplayCameraSpawned);
            cameraManager.onCameraUnassigned.AddCallback(OnGameplayCameraDespawned);
        }
    }

    private void OnDisable()
    {
        if (cameraManager)
        {
            cameraManager.IterateGameplayCameras(OnGameplayCameraDespawned);
            cameraManager.onCameraAssigned.RemoveCallback(OnGameplayCameraSpawned);
            cameraManager.onCameraUnassigned.RemoveCallback(OnGameplayCameraDespawned);
        }
    }

    private void OnGameplayCameraSpawned(GameplayCamera gameplayCamera)
    {
        if (gameplayCamera)
        {
            gameplayCamera.onPreRender += OnPreGameplayCameraRender;
        }
    }

    private void OnGameplayCameraDespawned(GameplayCamera gameplayCamera)
    {
        if(gameplayCamera)
        {
            gameplayCamera.onPreRender -= OnPreGameplayCameraRender;
        }
    }

    private void OnPreGameplayCameraRender(GameplayCamera camera)
    {
        // By default the forward axis points at the camera. When inverted, forward points from the
        // camera through the object, that is, away from the camera.
        if (!bInvert)
            transform.LookAt(camera.transform.position);
        else
            transform.rotation = Quaternion.LookRotation(transform.position - camera.transform.position);

        if(bVertical)
        {
            // Zeroing the local x and z angles keeps only yaw, so the object turns around its
            // vertical axis without tilting.
            Vector3 eulerAngles = transform.localEulerAngles;
            eulerAngles.x = 0;
            eulerAngles.z = 0;

            transform.localEulerAngles = eulerAngles;
        }
    }
}
