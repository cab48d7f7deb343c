/*
 * Blurs the camera image by shrinking it, passing it through the blur shader material the set
 * number of times between pooled temporary textures, and copying the result to the destination.
 */
using UnityEngine;


[ExecuteInEditMode]
public class ImageEffect_Blur : MonoBehaviour {

    [SerializeField]
    private int iterations;
    [SerializeField]
    private int downRes;

    private Material material;

    void Awake() {
        material = new Material(Shader.Find("WobblyLife/ImageEffects/Blur"));
    }

    private void OnRenderImage(RenderTexture source, RenderTexture destination) {

        // Each downRes step halves the size: 1920 >> 2 gives 480.
        int width = source.width >> downRes;
        int height = source.height >> downRes;

        RenderTexture textureA = RenderTexture.GetTemporary(width, height);
        Graphics.Blit(source, textureA);

        for(int i = 0; i < iterations; i++) {
            RenderTexture textureB = RenderTexture.GetTemporary(width, height);
            
            Graphics.Blit(textureA, textureB, material);

            // Releasing the previous texture each pass keeps only one temporary alive.
            RenderTexture.ReleaseTemporary(textureA);

            textureA = textureB;
        }

        Graphics.Blit(textureA, destination);
        RenderTexture.ReleaseTemporary(textureA);
    }


    public void Set(int iterations, int downRes) {
        this.iterations = iterations;
        this.downRes = downRes;

    }
}
