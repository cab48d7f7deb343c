/*
 * Renders a chase view of one player into an offscreen texture and rotates which player is shown.
 * Awake builds a child camera that draws into a 256x256 texture. Update calls Change to pick a new
 * target once changeSeconds pass or the current character is gone, then eases the camera toward a
 * point behind that player's body. The texture belongs to this component, is released in
 * OnDestroy, and is handed out through GetRenderTexture, which WobbleRunTVStand puts on a screen
 * material.
 */
using ModWobblyLife;
using ModWobblyLife.Network;
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class WobbleRunCameraTracker : MonoBehaviour
{
    [SerializeField]
    private float changeSeconds = 5;

    [SerializeField]
    private Vector3 cameraOffset = new Vector3(1.21f, 0.8f, -1.0f);

    private const float DistanceFromPlayer = 7.0f;

    private RenderTexture renderTexture;
    private Camera camera;

    private float time;

    private PlayerController currentFocusing;
    private PlayerCharacter currentFocusingCharacter;

    Vector3 currentVelocity;

    void Awake()
    {
        this.renderTexture = new RenderTexture(256, 256, 16);

        GameObject cameraObject = new GameObject("Camera",
            new Type[] { typeof(Camera) });

        cameraObject.transform.parent = this.transform;

        camera = cameraObject.GetComponent<Camera>();
        camera.targetTexture = renderTexture;

    }

    void Update()
    {
        // While no valid character exists, Change runs every frame until one appears.
        if (Time.time - time >= changeSeconds || !currentFocusingCharacter)
        {
            Change();
        }

        if (currentFocusingCharacter)
        {
            PlayerBody body = currentFocusingCharacter.GetPlayerBody();
            if (body)
            {
                Vector3 focus = body.transform.position;
                // The offset turns with the body's yaw only, so the default offset times 7 aims
                // for 8.47 right, 5.6 up and 7 behind the player in its facing frame.
                Vector3 offset = Quaternion.AngleAxis(body.transform.eulerAngles.y, Vector3.up) * this.cameraOffset;
                Quaternion targetLook = Quaternion.LookRotation(focus - camera.transform.position, Vector3.up);
                Vector3 targetPosition = focus + offset * DistanceFromPlayer;

                this.camera.transform.position = Vector3.SmoothDamp(this.camera.transform.position, targetPosition, ref currentVelocity, 0.3f);
                this.camera.transform.rotation = Quaternion.Slerp(camera.transform.rotation, targetLook, Time.deltaTime * 3);
            }
        }
    }

    void Change()
    {
        List<PlayerController> list = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
        // An empty list returns before time is reset, so the next frame tries again.
        if (list.Count == 0)
        {
            return;
        }

        this.time = Time.time;

        // The search starts one past the current target and wraps: with 3 players and index 1
        // focused it checks 2, 0, 1, and a target not in the list makes it start at 1.
        int idx = list.IndexOf(this.currentFocusing);
        if (idx == -1) idx = 0;
        idx++;

        PlayerController newController = null;
        for (int i = 0; !newController && i < list.Count; i++, idx++)
        {
            idx %= list.Count;
            PlayerController controller = list[idx];
            if (controller && controller.GetPlayerCharacter())
            {
                newController = controller;
            }
        }

        currentFocusing = newController;
        if (currentFocusing)
        {
            currentFocusingCharacter = newController.GetPlayerCharacter();
        }
        else
        {
            currentFocusingCharacter = null;
        }
    }

    void OnDestroy()
    {
        if (renderTexture)
        {
            this.renderTexture.Release();
            Destroy(renderTexture);
        }
    }

    public RenderTexture GetRenderTexture()
    {
        return this.renderTexture;
    }
}
