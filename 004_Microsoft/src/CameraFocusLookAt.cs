/*
 * Moves the gameplay camera to this object's transform, either at once or blended over smoothTime
 * seconds from the pose captured in OnFocus. While blending, it plays an FMOD air-movement event
 * whose Speed parameter follows the camera's speed. The event fades out when the blend ends or on
 * unfocus. While focused, the FOV is locked to its default and FOV changes are reported as not
 * allowed.
 */
using UnityEngine;
using FMODUnity;

public class CameraFocusLookAt : CameraFocusTransition
{
    private const string SoundPath = "event:/Ambience/Amb_2D_CameraMove_Air";

    [SerializeField] private float smoothTime = 1.0f;
    [SerializeField] private bool bSmooth;
    
    private Vector3 previousPosition;
    private Quaternion previousRotation;

    /// <summary>
    /// Start of the blend; both UpdateCamera and HasFinishedSmoothing measure elapsed time from it.
    /// </summary>
    private float timeWhenFocused;

    private FMOD.Studio.EventInstance soundInstance;
    /// <summary>
    /// Camera position after the previous update, used to derive the movement speed.
    /// </summary>
    private Vector3 previousPositionforSpeed;
    
    public override void OnFocus(GameplayCamera gameplayCamera)
    {
        base.OnFocus(gameplayCamera);
        timeWhenFocused = Time.time;
        previousPosition = gameplayCamera.transform.position;
        previousRotation = gameplayCamera.transform.rotation;
        gameplayCamera.SetFOVToDefault(false, true, false);
        gameplayCamera.LockFOV(this);
    }

    public override void OnUnfocus(GameplayCamera gameplayCamera)
    {
        base.OnUnfocus(gameplayCamera);
        gameplayCamera.UnlockFOV(this);
        gameplayCamera.SetFOVToSave();

        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            soundInstance.release();
            soundInstance.clearHandle();
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (soundInstance.isValid())
        {
            // Stopped immediately rather than faded, because the object is going away.
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }
    
    public override void UpdateCamera(GameplayCamera camera)
    {
        if (camera && camera.transform && transform && this)
        {
            if (!bSmooth)
            {
                camera.transform.SetPositionAndRotation(transform.position, transform.rotation);
            }
            else
            {
                // With smoothTime 2 and 1 second elapsed, t is 0.5, which is halfway. Lerp and
                // Slerp clamp t, so after 2 seconds the camera sits exactly on the target.
                float t = (Time.time - timeWhenFocused) / smoothTime;
                Vector3 newPosition = camera.transform.position = Vector3.Lerp(previousPosition, transform.position, t);
                camera.transform.rotation = Quaternion.Slerp(previousRotation, transform.rotation, t);
                if (t <= 1.0f)
                {
                    if (!soundInstance.isValid() && !string.IsNullOrEmpty(SoundPath))
                    {
                        soundInstance = RuntimeManager.CreateInstance(SoundPath);
                        soundInstance.start();                        
                    }
                    
                    if (soundInstance.isValid())
                    {
                        Vector3 delta = newPosition - previousPositionforSpeed;                        
                        // Units per second: 0.1 units moved over a 0.02-second frame gives 5.
                        float speed = delta.magnitude / Time.deltaTime;
                        soundInstance.setParameterByName("Speed", speed);
                    }

                }
                else
                {
                    // Once t passes 1, the event is stopped and its handle cleared. A new instance
                    // can only start during a later blend, after OnFocus resets the start time.
                    if (soundInstance.isValid())
                    {
                        soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                        soundInstance.release();
                        soundInstance.clearHandle();
                    }
                }
            }
            camera.SetFOVToDefault(false, true, true);
            previousPositionforSpeed = camera.transform.position;
        }
    }

    public bool HasFinishedSmoothing()
    {
        // Always true without smoothing; otherwise true once the elapsed time reaches smoothTime.
        return !bSmooth ? true : (((Time.time - timeWhenFocused) / smoothTime) >= 1.0f);
    }
    
    public override float GetDuration()
    {
        // CameraFocusAnimation holds this step for this many seconds.
        return bSmooth ? smoothTime : 0.0f;
    }

    public override bool IsFOVChangeAllowed()
    {
        return false;
    }
}
