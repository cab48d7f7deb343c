/*
 * Makes the attached camera produce a depth texture, set once in Awake.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class CameraDepthTextureMode : MonoBehaviour
{
    private Camera camera;

    private void Awake()
    {
        camera = GetComponent<Camera>();
        camera.depthTextureMode = DepthTextureMode.Depth;
    }
}
