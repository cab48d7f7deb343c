/*
 * Turns this object to face each gameplay camera in the camera trigger just before that camera
 * culls, so every camera sees it facing itself. Enabling hooks cameras already inside as well as
 * later entries, and disabling unhooks both.
 */
using UnityEngine;

public class DreamMoonSun : MonoBehaviour
{
    [SerializeField] private WobblyAudioCameraTrigger cameraTrigger;

    private void OnEnable()
    {
        if (cameraTrigger)
        {
            var currentCameras = cameraTrigger.GetGameplayCameras();
            foreach (var cam in currentCameras)
                OnCameraEntered(cam);

            cameraTrigger.onCameraEntered += OnCameraEntered;
            cameraTrigger.onCameraExited += OnCameraExited;
        }
    }

    private void OnDisable()
    {
        if (cameraTrigger)
        {
            var currentCameras = cameraTrigger.GetGameplayCameras();
            // Unhooks cameras still inside, since no exit event will arrive for them after this.
            foreach (var cam in currentCameras)
                OnCameraExited(cam);

            cameraTrigger.onCameraEntered -= OnCameraEntered;
            cameraTrigger.onCameraExited -= OnCameraExited;
        }
    }

    private void OnCameraEntered(GameplayCamera gameplayCamera)
    {
        if(gameplayCamera)
            gameplayCamera.onPreCull += OnCameraPreCull;
    }

    private void OnCameraExited(GameplayCamera gameplayCamera)
    {
        if(gameplayCamera)
            gameplayCamera.onPreCull -= OnCameraPreCull;
    }

    private void OnCameraPreCull(GameplayCamera camera)
    {
        // Runs once per hooked camera each frame, so the rotation left afterwards is the one for
        // the last camera rendered.
        transform.LookAt(camera.transform);
    }
}
