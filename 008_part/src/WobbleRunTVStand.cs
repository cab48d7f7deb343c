/*
 * Puts the camera tracker's render texture on one material slot of a renderer at start, when both
 * are found.
 */
using UnityEngine;

public class WobbleRunTVStand : MonoBehaviour
{
    [SerializeField]
    private Renderer renderer;

    [SerializeField]
    private int materialIndex = 0;

    [SerializeField]
    private void Start()
    {
        WobbleRunCameraTracker tracker = FindObjectOfType<WobbleRunCameraTracker>();

        if (tracker && renderer)
        {
            Material[] materials = this.renderer.sharedMaterials;

            Material material = materials[materialIndex];
            // Copying leaves the shared material asset unchanged for other renderers; the array is
            // assigned back because sharedMaterials returns a copy.
            material = new Material(material);
            material.mainTexture = tracker.GetRenderTexture();

            materials[materialIndex] = material;

            this.renderer.sharedMaterials = materials;
        }
    }
}
