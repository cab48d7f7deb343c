/*
 * Camera for UI rendering. Awake switches off mouse events, depth textures, MSAA and HDR. While
 * enabled, the camera is registered with UICameraManager, and onPreCull is raised before Unity
 * culls for it.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Camera))]
public class UICamera : MonoBehaviour
{
    public Action<UICamera> onPreCull;

    Camera camera;
    PlayerController playerController;

    void Awake()
    {
        camera = GetComponent<Camera>();
        // A zero event mask means this camera sends no mouse events to objects.
        camera.eventMask = 0;
        camera.depthTextureMode = DepthTextureMode.None;
        camera.allowMSAA = false;
        camera.allowHDR = false;
    }

    void OnEnable()
    {
        if (UICameraManager.Instance)
        {
            UICameraManager.Instance.Assign(this);
        }

        SaveGameManager.onApplySettings += OnApplySettings;
    }

    void OnDisable()
    {
        if (UICameraManager.InstanceExists)
        {
            UICameraManager.Instance.Unassign(this);
        }

        SaveGameManager.onApplySettings -= OnApplySettings;
    }

    void OnPreCull()
    {
        onPreCull?.Invoke(this);
    }

    /// <summary>
    /// Copies a gameplay camera's culling mask onto this camera; the signature matches
    /// GameplayCamera's culling-mask event.
    /// </summary>
    void OnCullingMaskChanged(GameplayCamera gameplayCamera, int cullingMask)
    {
        if (camera)
        {
            camera.cullingMask = cullingMask;
        }
    }

    void OnApplySettings()
    {

    }

    /// <summary>
    /// The rect is in normalized viewport coordinates; for example, (0, 0, 0.5, 1) draws on the
    /// left half of the screen.
    /// </summary>
    public void SetViewRect(Rect rect)
    {
        if (camera)
        {
            camera.rect = rect;
        }
    }

    public Camera GetCamera()
    {
        return camera;
    }
}
