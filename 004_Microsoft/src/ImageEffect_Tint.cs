/*
 * Tints each rendered camera image by blitting it through a material built in Awake, keeping that
 * material's tint color in sync with the serialized field.
 */
using UnityEngine;

[ExecuteInEditMode]
public class ImageEffect_Tint : MonoBehaviour {
    private static readonly int Shader_Tint = Shader.PropertyToID("_Tint");
    [SerializeField, ColorUsage(false, true)] private Color tint;
    private Material material;

    private void Awake() {
        material = new Material(Shader.Find("WobblyLife/ImageEffects/Tint"));
        material.SetColor(Shader_Tint, tint);
    }

    private void OnValidate() {
        // OnValidate can run before Awake has created the material, so the update is skipped until
        // it exists.
        if (material) {
            material.SetColor(Shader_Tint, tint);
        }
    }

    private void OnRenderImage(RenderTexture source, RenderTexture destination) {
        Graphics.Blit(source, destination, material);
    }

    public void SetTint(Color tint) {
        this.tint = tint;
        // This call relies on Awake having already created the material.
        material.SetColor(Shader_Tint, tint);
    }

    public Color GetTint() {
        return tint;
    }
}
