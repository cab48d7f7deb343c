/*
 * Plays a sequence of child transition focuses on the owning player's camera. Each intro camera
 * runs once in order, then the loop cameras run repeatedly, each held for its own GetDuration.
 * Focusing this object restarts the coroutine and locks the FOV at its default. Unfocusing stops
 * the coroutine, releases the active child and restores the saved FOV. UpdateCamera is empty
 * because the active child drives the camera.
 */
using System.Collections;
using UnityEngine;

public class CameraFocusAnimation : CameraFocusTransition
{
    [SerializeField] private CameraFocusTransition[] introCameras;
    [SerializeField] private CameraFocusTransition[] loopCameras;
    
    private Coroutine animationCoroutine;
    private CameraFocusTransition currentCamera;
    
    public override void OnFocus(GameplayCamera gameplayCamera)
    {
        base.OnFocus(gameplayCamera);
        gameplayCamera.SetFOVToDefault(false, true, false);
        gameplayCamera.LockFOV(this);
    }

    public override void OnUnfocus(GameplayCamera gameplayCamera)
    {
        base.OnUnfocus(gameplayCamera);
        gameplayCamera.UnlockFOV(this);
        gameplayCamera.SetFOVToSave();
    }

    protected override void OnFocusCamera(PlayerController playerController)
    {
        base.OnFocusCamera(playerController);
        if (animationCoroutine != null)
        {
            StopCoroutine(animationCoroutine);
            animationCoroutine = null;
        }
        // Start new coroutine
        animationCoroutine = StartCoroutine(AnimationCoroutine());
    }

    protected override void OnUnfocusCamera(PlayerController playerController)
    {
        base.OnUnfocusCamera(playerController);
        if (animationCoroutine != null)
        {
            StopCoroutine(animationCoroutine);
            animationCoroutine = null;
        }
        if (currentCamera)
        {
            currentCamera.UnfocusCamera(playerController);
        }
    }

    public override void UpdateCamera(GameplayCamera camera)
    {
    }

    private IEnumerator AnimationCoroutine()
    {
        if (introCameras.Length > 0)
        {
            // Update until intro has finished
            IEnumerator introEnumerator = UpdateCameras(introCameras);
            // Yielding an IEnumerator makes Unity run it to completion before this coroutine
            // continues.
            yield return introEnumerator;
        }

        // Loop
        if (loopCameras.Length > 0)
        {
            // A single loop camera is focused once and held indefinitely, instead of being
            // refocused every cycle.
            if (loopCameras.Length == 1)
            {
                currentCamera = loopCameras[0];
                currentCamera.FocusCamera(playerController, true);
                while (true)
                {
                    yield return null;
                }
            }

            // The array length never changes here, so this repeats until the coroutine is stopped.
            // currentCamera is reset below only when there are no loop cameras.
            do
            {
                IEnumerator loopEnumerator = UpdateCameras(loopCameras);
                yield return loopEnumerator;
            } 
            while (loopCameras.Length > 0);
        }

        currentCamera = null;
    }

    private IEnumerator UpdateCameras(CameraFocusTransition[] cameras)
    {
        for (int i = 0; i < cameras.Length; i++)
        {
            float time = Time.time;
            currentCamera = cameras[i];
            float duration = currentCamera.GetDuration();
            currentCamera.FocusCamera(playerController);
            // One immediate UpdateCamera lets the child act on the camera in the frame it is
            // focused. A zero duration skips the wait, so that child is unfocused in the same
            // frame.
            currentCamera.UpdateCamera(gameplayCamera);
            while (Time.time - time < duration)
            {
                yield return null;
            }
            currentCamera.UnfocusCamera(playerController);
        }
    }

    /// <summary>
    /// Gives the length of one pass: intros of 1.5 and loops of 2 and 2 add up to 5.5 seconds, even
    /// though the loop repeats.
    /// </summary>
    public override float GetDuration()
    {
        float durationLength = 0.0f;
        for (int i = 0; i < introCameras.Length; i++)
        {
            durationLength += introCameras[i].GetDuration();
        }
        for (int i = 0; i < loopCameras.Length; i++)
        {
            durationLength += loopCameras[i].GetDuration();
        }
        return durationLength;
    }
}
