/*
 * Tracks the set of gameplay cameras currently inside an audio volume. It raises events, and calls
 * matching virtual hooks, for each camera entering or leaving, and for the first entry and last
 * exit. Entry and exit calls come from outside, and duplicate or unknown cameras are ignored.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class WobblyAudioCameraTrigger : MonoBehaviour
{
    public delegate void WobblyWobblyAudioCameraTriggerCallback(GameplayCamera gameplayCamera);
    public event WobblyWobblyAudioCameraTriggerCallback onFirstCameraEntered;
    public event WobblyWobblyAudioCameraTriggerCallback onLastCameraExited;
    public event WobblyWobblyAudioCameraTriggerCallback onCameraEntered;
    public event WobblyWobblyAudioCameraTriggerCallback onCameraExited;
    
    HashSet<GameplayCamera> cameras = new HashSet<GameplayCamera>();
    
    protected virtual void Awake()
    {
    }

    public void CameraEntered(GameplayCamera gameplayCamera)
    {
        // HashSet.Add returns false for a camera already inside, so repeat entries fire nothing.
        if (cameras.Add(gameplayCamera))
        {
            if (cameras.Count == 1)
            {
                // On the first entry the first-camera event fires before the per-camera event, and
                // each event fires before its virtual hook.
                onFirstCameraEntered?.Invoke(gameplayCamera);
                OnFirstCameraEnter(gameplayCamera);
            }

            onCameraEntered?.Invoke(gameplayCamera);
            OnCameraEnter(gameplayCamera);
        }
    }

    public void CameraExited(GameplayCamera gameplayCamera)
    {
        if (cameras.Remove(gameplayCamera))
        {
            // The last-exit notifications fire before the per-camera exit ones.
            if (cameras.Count == 0)
            {
                onLastCameraExited?.Invoke(gameplayCamera);
                OnLastCameraExit(gameplayCamera);
            }
            
            onCameraExited?.Invoke(gameplayCamera);
            OnCameraExit(gameplayCamera);
        }
    }

    protected virtual void OnCameraEnter(GameplayCamera gameplayCamera)
    {
    }

    protected virtual void OnCameraExit(GameplayCamera gameplayCamera)
    {
    }

    protected virtual void OnFirstCameraEnter(GameplayCamera gameplayCamera)
    {
    }

    protected virtual void OnLastCameraExit(GameplayCamera gameplayCamera)
    {
    }

    protected virtual void OnDestroy()
    {
        if (cameras.Count > 0)
        {
            // Iterates over a copy because CameraExited removes from the set; destroyed cameras
            // are skipped and get no exit.
            foreach (var gameplayCamera in cameras.ToArray())
            {
                if (gameplayCamera)
                {
                    CameraExited(gameplayCamera);
                }
            }
        }
    }

    protected virtual void OnDisable()
    {
    }

    public HashSet<GameplayCamera> GetGameplayCameras() => cameras;
    
    public bool ContainsCamera(GameplayCamera gameplayCamera) => cameras.Contains(gameplayCamera);
    
    public bool ContainsCameras() => cameras.Count > 0;
}
