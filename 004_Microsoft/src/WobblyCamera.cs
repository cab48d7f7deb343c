/*
 * Base camera component that forwards Unity's per-camera OnPreCull, OnPreRender and OnPostRender
 * callbacks to public actions. Subclasses override these and call the base method so subscribers
 * still fire.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Camera))]
public class WobblyCamera : MonoBehaviour
{
    public Action<WobblyCamera> onPreCull;
    public Action<WobblyCamera> onPreRender;
    public Action<WobblyCamera> onPostRender;

    Camera camera;

    protected virtual void OnPreCull()
    {
        onPreCull?.Invoke(this);
    }

    protected virtual void OnPreRender()
    {
        onPreRender?.Invoke(this);
    }

    protected virtual void OnPostRender()
    {
        onPostRender?.Invoke(this);
    }

    /// <summary>
    /// Caches the Camera on first call instead of in Awake, and clears its event mask at that time.
    /// </summary>
    public Camera GetCamera()
    {
        if(!camera)
        {
            camera = GetComponent<Camera>();
            camera.eventMask = 0;
        }
        return camera;
    }
}
